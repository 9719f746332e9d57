/*
 * Provides the base for JSON model types that read themselves from a Json.NET reader and write
 * themselves to a writer. Subclasses override ReadOn and WriteOn and build them from the helpers
 * here. Each Read helper first advances the reader one token, then hands off to its Get twin,
 * which only interprets the current token and never advances. ReadObjectOn dispatches on the token
 * type, and nested objects and arrays are parsed recursively through JsonObject and JsonArray. For
 * booleans, integers, doubles and dates, string tokens are parsed as text, and Parse throws on
 * malformed input.
 */
using System;

using Newtonsoft.Json;

namespace Melvazo.HttpServer.Modules
{
    public abstract class JsonObjectBase
    {
        /// <summary>
        /// Both virtuals default to doing nothing, so a subclass that overrides neither reads and
        /// writes nothing.
        /// </summary>
        public virtual void ReadOn(JsonReader jsonReader)
        {
        }

        public virtual void WriteOn(JsonWriter jsonWriter)
        {
        }

        protected object ReadObjectOn(JsonReader jsonReader)
        {
            // A false Read means the input ran out. The caller then gets null, the same as for an
            // unhandled token.
            if (!jsonReader.Read()) return null;

            switch (jsonReader.TokenType)
            {
                case JsonToken.String:
                    return GetStringOn(jsonReader);

                case JsonToken.Boolean:
                    return GetBooleanOn(jsonReader);

                case JsonToken.Date:
                    return GetDateOn(jsonReader);

                case JsonToken.Float:
                    return GetDoubleOn(jsonReader);

                case JsonToken.Integer:
                    return GetIntegerOn(jsonReader);

                case JsonToken.StartObject:
                    return GetObjectOn(jsonReader);                    
                    
                case JsonToken.StartArray:
                    return GetArrayOn(jsonReader);
                    
                // Null, EndObject, EndArray and comment tokens all map to null, and the reader
                // stays on that token.
                default:
                    return null;
            }
        }
        
        protected object GetObjectOn(JsonReader jsonReader)
        {
            if (jsonReader.TokenType != JsonToken.StartObject) return null;

            var jsonObject = new JsonObject();
            jsonObject.GetOn(jsonReader);

            if (jsonObject.Values != null)
            {
                // $totalResults is tested first, so an object holding both $totalResults and $key
                // becomes a JsonFeed, not a JsonEntry.
                if (jsonObject.Values.ContainsKey("$totalResults")) return new JsonFeed(jsonObject);
                if (jsonObject.Values.ContainsKey("$key")) return new JsonEntry(jsonObject); 
            }

            // An object without either marker key, or with no Values, stays a plain JsonObject.
            return jsonObject;
        }

        protected string ReadStringOn(JsonReader jsonReader)
        {
            if (!jsonReader.Read()) return null;
            return GetStringOn(jsonReader);
        }

        protected string GetStringOn(JsonReader jsonReader)
        {
            // A token of any other type, including Null, gives null rather than throwing.
            if (jsonReader.TokenType != JsonToken.String) return null;
            return (string)jsonReader.Value;
        }

        protected bool? ReadBooleanOn(JsonReader jsonReader)
        {
            if (!jsonReader.Read()) return null;
            return GetBooleanOn(jsonReader);
        }

        protected bool? GetBooleanOn(JsonReader jsonReader)
        {
            if (jsonReader.TokenType == JsonToken.Boolean) return (bool)jsonReader.Value;
            // bool.Parse ignores case, so "True" and "true" both work, but "yes" or "1" throws
            // FormatException.
            if (jsonReader.TokenType == JsonToken.String) return bool.Parse((string)jsonReader.Value);
            return null;
        }

        protected int? ReadIntegerOn(JsonReader jsonReader)
        {
            if (!jsonReader.Read()) return null;
            return GetIntegerOn(jsonReader);
        }

        protected int? GetIntegerOn(JsonReader jsonReader)
        {
            // Json.NET boxes integers as long, so unboxing straight to int would throw; a value
            // outside the int range throws OverflowException.
            if (jsonReader.TokenType == JsonToken.Integer) return checked((int)(long)jsonReader.Value);
            // A string such as "42" becomes 42. A string such as "4.2" or "abc" throws
            // FormatException.
            if (jsonReader.TokenType == JsonToken.String) return int.Parse((string)jsonReader.Value);
            return null;
        }

        protected double? ReadDoubleOn(JsonReader jsonReader)
        {
            if (!jsonReader.Read()) return null;
            return GetDoubleOn(jsonReader);
        }

        protected double? GetDoubleOn(JsonReader jsonReader)
        {
            // An Integer token, such as a bare 3, is not converted and yields null here.
            if (jsonReader.TokenType == JsonToken.Float) return (double)jsonReader.Value;
            if (jsonReader.TokenType == JsonToken.String) return double.Parse((string)jsonReader.Value);
            return null;
        }

        protected DateTime? ReadDateOn(JsonReader jsonReader)
        {
            if (!jsonReader.Read()) return null;
            return GetDateOn(jsonReader);
        }

        protected DateTime? GetDateOn(JsonReader jsonReader)
        {
            if (jsonReader.TokenType == JsonToken.Date) return (DateTime)jsonReader.Value;
            // DateTime.Parse reads the string using the current culture, so an ambiguous string
            // such as "03/04" can give different dates on different machines.
            if (jsonReader.TokenType == JsonToken.String) return DateTime.Parse((string)jsonReader.Value);
            return null;
        }

        protected JsonArray ReadArrayOn(JsonReader jsonReader)
        {
            if (!jsonReader.Read()) return null;
            return GetArrayOn(jsonReader);
        }

        protected JsonArray GetArrayOn(JsonReader jsonReader)
        {
            // The caller must have already positioned the reader on StartArray, otherwise the
            // result is null.
            if (jsonReader.TokenType != JsonToken.StartArray) return null;

            var jsonArray = new JsonArray();
            jsonArray.GetOn(jsonReader);
            return jsonArray;
        }

        protected void WriteObjectOn(JsonWriter jsonWriter, object obj)
        {
            // Model objects write themselves recursively, and all other values, null included, go
            // to WriteValue.
            if (obj is JsonObjectBase) (obj as JsonObjectBase).WriteOn(jsonWriter);
            else jsonWriter.WriteValue(obj);
        }
    }
}
