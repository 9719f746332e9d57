/*
 * Models one resource as a JSON object. Its reserved $-prefixed members (url, key, descriptor,
 * updated, etag) map to properties, and all other members go into the Specific dictionary. An
 * entry can be filled from text through Parse, Load(string) and ReadOn, copied from an already
 * parsed JsonObject through the constructor, or set directly. WriteOn emits the reserved members
 * first, each only when it has a value, then every Specific entry, recursing into nested
 * JsonEntry, JsonObject and JsonArray values. ToString wraps WriteOn to produce indented text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Melvazo.HttpServer.Modules
{
    public class JsonEntry : JsonObjectBase
    {
        public JsonEntry() { }

        public JsonEntry(JsonObject data)
        {
            this.Load(data);
        }

        public string Url { get; set; }
        public DateTime? Updated { get; set; }
        public string Key { get; set; }
        public string Descriptor { get; set; }
        public string Etag { get; set; }
        /// <summary>
        /// Holds the members that have no reserved name and stays null until the first one is
        /// added. A repeated name replaces the earlier value through AddSpecific.
        /// </summary>
        public Dictionary<string, object> Specific { get; set; }

        /// <summary>
        /// Disposing the writer at the end of the using block flushes it into the StringBuilder
        /// before the text is read.
        /// </summary>
        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            using (Newtonsoft.Json.JsonWriter jsonWriter = new Newtonsoft.Json.JsonTextWriter(new StringWriter(stringBuilder)))
            {
                jsonWriter.Formatting = Newtonsoft.Json.Formatting.Indented;
                this.WriteOn(jsonWriter);
            }
            return stringBuilder.ToString();
        }
        public override void WriteOn(Newtonsoft.Json.JsonWriter jsonWriter)
        {
            jsonWriter.WriteStartObject();
            // Empty strings count as absent and are left out, so an entry whose Key is the empty
            // string writes no $key member.
            if (!String.IsNullOrEmpty(Url))
            {
                jsonWriter.WritePropertyName("$url");
                jsonWriter.WriteValue(Url);
            }
            if (!String.IsNullOrEmpty(Key))
            {
                jsonWriter.WritePropertyName("$key");
                jsonWriter.WriteValue(Key);
            }
            if (!String.IsNullOrEmpty(Descriptor))
            {
                jsonWriter.WritePropertyName("$descriptor");
                jsonWriter.WriteValue(Descriptor);
            }
            // ToUniversalTime treats an Unspecified-kind value as local time, so 12:00 Unspecified
            // on a UTC+2 machine is written as 10:00Z. The format also drops fractional seconds.
            if (Updated.HasValue)
            {
                jsonWriter.WritePropertyName("$updated");
                // Written in UTC, whatever the current culture.
                jsonWriter.WriteValue(Updated.Value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture));
            }
            if (!String.IsNullOrEmpty(Etag))
            {
                jsonWriter.WritePropertyName("$etag");
                jsonWriter.WriteValue(Etag);
            }
            if (Specific != null)
            {
                foreach (var specific in Specific)
                {
                    jsonWriter.WritePropertyName(specific.Key);
                    // Because WriteOn is virtual, a JsonFeed stored here matches the JsonEntry
                    // test and writes through its own override. Values that match none of the
                    // three model types go to WriteValue.
                    if (specific.Value is Melvazo.HttpServer.Modules.JsonEntry)
                        (specific.Value as Melvazo.HttpServer.Modules.JsonEntry).WriteOn(jsonWriter);
                    else if (specific.Value is Melvazo.HttpServer.Modules.JsonObject)
                        (specific.Value as Melvazo.HttpServer.Modules.JsonObject).WriteOn(jsonWriter);
                    else if (specific.Value is Melvazo.HttpServer.Modules.JsonArray)
                        (specific.Value as Melvazo.HttpServer.Modules.JsonArray).WriteOn(jsonWriter);
                    else
                        jsonWriter.WriteValue(specific.Value);
                }
            }
            jsonWriter.WriteEndObject();
        }
        /// <summary>
        /// Reads one token first so it can start on a fresh reader; if that token is not
        /// StartObject, nothing is loaded. Members are read until the matching EndObject or the end
        /// of input.
        /// </summary>
        public override void ReadOn(Newtonsoft.Json.JsonReader jsonReader)
        {
            jsonReader.Read();
            if (jsonReader.TokenType == Newtonsoft.Json.JsonToken.StartObject)
            {
                while (jsonReader.Read() && jsonReader.TokenType != Newtonsoft.Json.JsonToken.EndObject)
                {
                    if (jsonReader.TokenType == Newtonsoft.Json.JsonToken.PropertyName)
                    {
                        var propertyName = jsonReader.Value as string;
                        switch (propertyName)
                        {
                            case "$url":
                                {
                                    Url = ReadStringOn(jsonReader);
                                }
                                break;
                            case "$key":
                                {
                                    Key = ReadStringOn(jsonReader);
                                }
                                break;
                            case "$descriptor":
                                {
                                    Descriptor = ReadStringOn(jsonReader);
                                }
                                break;
                            case "$updated":
                                {
                                    Updated = ReadDateOn(jsonReader);
                                }
                                break;
                            case "$etag":
                                {
                                    Etag = ReadStringOn(jsonReader);
                                }
                                break;
                            default:
                                {
                                    // Unreserved members are read as generic values through the
                                    // base class and stored under their own name.
                                    AddSpecific(propertyName, ReadObjectOn(jsonReader));
                                }
                                break;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Creates the dictionary on demand and overwrites an existing key, so for {"a":1,"a":2}
        /// Specific["a"] holds the value read last.
        /// </summary>
        private void AddSpecific(string key, object value)
        {
            if (Specific == null)
            {
                Specific = new Dictionary<string, object>();
            }
            if (Specific.ContainsKey(key))
            {
                Specific[key] = value;
            }
            else
            {
                Specific.Add(key, value);
            }
        }

        private void Load(string data)
        {
            using (Newtonsoft.Json.JsonReader jsonReader = new Newtonsoft.Json.JsonTextReader(new StringReader(data)))
            {
                this.ReadOn(jsonReader);
            }
        }
        /// <summary>
        /// Copies from an already parsed JsonObject, mapping reserved keys to properties and all
        /// other keys to Specific. A null object or null Values leaves the entry unchanged.
        /// </summary>
        private void Load(Melvazo.HttpServer.Modules.JsonObject data)
        {
            if (data != null && data.Values != null)
            {
                foreach (var value in data.Values)
                {
                    switch (value.Key)
                    {
                        case "$url":
                            {
                                // The as cast yields null for a non-string value instead of
                                // throwing.
                                Url = value.Value as string;
                            }
                            break;
                        case "$key":
                            {
                                Key = value.Value as string;
                            }
                            break;
                        case "$descriptor":
                            {
                                Descriptor = value.Value as string;
                            }
                            break;
                        case "$updated":
                            {
                                // The direct cast requires a boxed DateTime or null; a stored
                                // string, for example, throws InvalidCastException.
                                Updated = (DateTime?)value.Value;
                            }
                            break;
                        case "$etag":
                            {
                                Etag = value.Value as string;
                            }
                            break;
                        default:
                            {
                                AddSpecific(value.Key, value.Value);
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Never returns null; text that is not a JSON object gives an entry with all properties
        /// unset.
        /// </summary>
        public static Melvazo.HttpServer.Modules.JsonEntry Parse(string data)
        {
            Melvazo.HttpServer.Modules.JsonEntry jsonEntry = new Melvazo.HttpServer.Modules.JsonEntry();
            jsonEntry.Load(data);
            return jsonEntry;
        }
    }
}
