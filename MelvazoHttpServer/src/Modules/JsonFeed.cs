/*
 * Extends the entry model to a paged collection. Besides $url, $key and $descriptor, it carries
 * the $totalResults, $startIndex and $itemsPerPage counts and a $resources array of entries. Text
 * comes in through Parse or the string constructor, which run ReadOn; an already parsed JsonObject
 * comes in through Load(JsonObject). Both routes pass the resources array to ReadEntriesFromArray,
 * which turns object elements into JsonEntry items. WriteOn mirrors the reader, always writing
 * $url and writing the other members only when they are set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Melvazo.HttpServer.Modules
{
    public class JsonFeed : JsonEntry
    {
        public JsonFeed() { }

        public JsonFeed(string data)
        {
            this.Load(data);
        }
        public JsonFeed(Melvazo.HttpServer.Modules.JsonObject obj)
        {
            this.Load(obj);
        }

        /// <summary>
        /// A null count means the member was absent, and WriteOn then leaves it out.
        /// </summary>
        public int? TotalResults { get; set; }
        public int? StartIndex { get; set; }
        public int? ItemsPerPage { get; set; }
        /// <summary>
        /// Null until AddEntry is first called; a missing or empty resources array adds nothing and
        /// leaves it null, so WriteOn then omits $resources.
        /// </summary>
        public List<Melvazo.HttpServer.Modules.JsonEntry> Entries { get; private set; }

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

        /// <summary>
        /// Replaces the inherited reader. Only the members listed below are kept, and every other
        /// member is skipped, including $updated, $etag and custom ones, so Updated, Etag and
        /// Specific stay unset after parsing text.
        /// </summary>
        public override void ReadOn(Newtonsoft.Json.JsonReader jsonReader)
        {
            // Reads the first token itself; if the input does not start with an object, nothing is
            // loaded.
            jsonReader.Read();
            if (jsonReader.TokenType == Newtonsoft.Json.JsonToken.StartObject)
            {
                while (jsonReader.Read() && jsonReader.TokenType != Newtonsoft.Json.JsonToken.EndObject)
                {
                    if (jsonReader.TokenType == Newtonsoft.Json.JsonToken.PropertyName)
                    {
                        string propertyName = jsonReader.Value as string;
                        switch (propertyName)
                        {
                            case "$key":
                                {
                                    Key = ReadStringOn(jsonReader);
                                }
                                break;
                            case "$url":
                                {
                                    Url = ReadStringOn(jsonReader);
                                }
                                break;
                            case "$descriptor":
                                {
                                    Descriptor = ReadStringOn(jsonReader);
                                }
                                break;
                            case "$totalResults":
                                {
                                    TotalResults = ReadIntegerOn(jsonReader);
                                }
                                break;
                            case "$startIndex":
                                {
                                    StartIndex = ReadIntegerOn(jsonReader);
                                }
                                break;
                            case "$itemsPerPage":
                                {
                                    ItemsPerPage = ReadIntegerOn(jsonReader);
                                }
                                break;
                            case "$resources":
                                {
                                    // Entries are appended, so a second $resources member in the
                                    // same text adds to the list built from the first.
                                    ReadEntriesOn(jsonReader);
                                }
                                break;
                            default:
                                {
                                    // Skip consumes the property's whole value, including any
                                    // nested object or array, so the loop resumes at the next
                                    // property name.
                                    jsonReader.Skip();
                                }
                                break;
                        }
                    }
                }
            }
        }
        public override void WriteOn(Newtonsoft.Json.JsonWriter jsonWriter)
        {
            jsonWriter.WriteStartObject();
            jsonWriter.WritePropertyName("$url");
            // Written even when Url is null, which produces a "$url": null member.
            jsonWriter.WriteValue(Url);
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
            if (TotalResults.HasValue)
            {
                jsonWriter.WritePropertyName("$totalResults");
                jsonWriter.WriteValue(TotalResults.Value);
            }
            if (StartIndex.HasValue)
            {
                jsonWriter.WritePropertyName("$startIndex");
                jsonWriter.WriteValue(StartIndex.Value);
            }
            if (ItemsPerPage.HasValue)
            {
                jsonWriter.WritePropertyName("$itemsPerPage");
                jsonWriter.WriteValue(ItemsPerPage.Value);
            }
            if (Entries != null)
            {
                jsonWriter.WritePropertyName("$resources");
                jsonWriter.WriteStartArray();
                foreach (var entry in Entries)
                {
                    entry.WriteOn(jsonWriter);
                }
                // WriteEnd closes the innermost open container, which here is the resources array.
                jsonWriter.WriteEnd();
            }
            jsonWriter.WriteEndObject();
        }

        public void AddEntry(Melvazo.HttpServer.Modules.JsonEntry entry)
        {
            if (Entries == null)
            {
                Entries = new List<Melvazo.HttpServer.Modules.JsonEntry>();
            }
            Entries.Add(entry);
        }

        private void Load(string data)
        {
            using (Newtonsoft.Json.JsonReader jsonReader = new Newtonsoft.Json.JsonTextReader(new StringReader(data)))
            {
                this.ReadOn(jsonReader);
            }
        }
        /// <summary>
        /// Unlike the text route, this route sets a property to null when its key is missing, so
        /// earlier values are cleared.
        /// </summary>
        private void Load(Melvazo.HttpServer.Modules.JsonObject data)
        {
            if (data == null || data.Values == null)
            {
                return;
            }
            Key = data.Values.ContainsKey("$key") ? data.Values["$key"] as string : null;
            Url = data.Values.ContainsKey("$url") ? data.Values["$url"] as string : null;
            Descriptor = data.Values.ContainsKey("$descriptor") ? data.Values["$descriptor"] as string : null;
            // The count casts unbox directly, so each stored value must be a boxed int or null; a
            // boxed long, for example, throws InvalidCastException.
            TotalResults = data.Values.ContainsKey("$totalResults") ? (int?)data.Values["$totalResults"] : null;
            StartIndex = data.Values.ContainsKey("$startIndex") ? (int?)data.Values["$startIndex"] : null;
            ItemsPerPage = data.Values.ContainsKey("$itemsPerPage") ? (int?)data.Values["$itemsPerPage"] : null;
            if (data.Values.ContainsKey("$resources"))
            {
                // A value that is not a JsonArray becomes null through as, and
                // ReadEntriesFromArray then adds nothing.
                Melvazo.HttpServer.Modules.JsonArray array = data.Values["$resources"] as Melvazo.HttpServer.Modules.JsonArray;
                this.ReadEntriesFromArray(array);
            }
        }
        private void ReadEntriesOn(Newtonsoft.Json.JsonReader jsonReader)
        {
            var array = this.ReadArrayOn(jsonReader);
            this.ReadEntriesFromArray(array);
        }
        /// <summary>
        /// Elements that are already JsonEntry instances are added as they are, and plain
        /// JsonObjects are wrapped with the JsonEntry copy constructor. Strings, numbers and nested
        /// arrays are dropped.
        /// </summary>
        private void ReadEntriesFromArray(Melvazo.HttpServer.Modules.JsonArray array)
        {
            if (array != null && array.Objects != null)
            {
                foreach (var obj in array.Objects)
                {
                    if (obj is Melvazo.HttpServer.Modules.JsonEntry)
                    {
                        AddEntry(obj as Melvazo.HttpServer.Modules.JsonEntry);
                    }
                    else if (obj is Melvazo.HttpServer.Modules.JsonObject)
                    {
                        AddEntry(new Melvazo.HttpServer.Modules.JsonEntry(obj as Melvazo.HttpServer.Modules.JsonObject));
                    }
                }
            }
        }

        /// <summary>
        /// Never returns null; text that is not an object gives an empty feed.
        /// </summary>
        public static Melvazo.HttpServer.Modules.JsonFeed Parse(string data)
        {
            Melvazo.HttpServer.Modules.JsonFeed feed = new Melvazo.HttpServer.Modules.JsonFeed();
            feed.Load(data);
            return feed;
        }
    }
}
