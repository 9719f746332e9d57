/*
 * Holds a JSON array as a list of values and writes it back out. Parse passes a string through
 * Load into ReadOn, which advances the reader to its first token and hands over to GetOn. GetOn
 * walks the elements up to the closing bracket, reads each supported token kind through the base
 * class readers, and appends each non-null result. Objects stays null until the first value is
 * added, and WriteOn writes [] in that case.
 */
namespace Melvazo.HttpServer.Modules
{
    public class JsonArray : Melvazo.HttpServer.Modules.JsonObjectBase
    {
        public JsonArray()
        {
        }
        /// <summary>
        /// Null until AddObject first runs, so callers must check it before enumerating.
        /// </summary>
        public System.Collections.Generic.List<object> Objects { get; private set; }
        private void Load(string data)
        {
            using (Newtonsoft.Json.JsonReader jsonReader = new Newtonsoft.Json.JsonTextReader(new System.IO.StringReader(data)))
            {
                this.ReadOn(jsonReader);
            }
        }
        public void AddObject(object value)          
        {
            if (this.Objects == null)
            {
                this.Objects = new System.Collections.Generic.List<object>();
            }
            this.Objects.Add(value);
        }
        /// <summary>
        /// Returns with nothing loaded when the reader has no token at all, for example on empty
        /// input.
        /// </summary>
        public override void ReadOn(Newtonsoft.Json.JsonReader jsonReader)
        {
            if (!jsonReader.Read())
            {
                return;
            }
            this.GetOn(jsonReader);
        }
        /// <summary>
        /// Expects the reader to sit on StartArray already; any other token leaves the array
        /// unchanged. Element reading stops at EndArray or at the end of input.
        /// </summary>
        public void GetOn(Newtonsoft.Json.JsonReader jsonReader)
        {
            if (jsonReader.TokenType == Newtonsoft.Json.JsonToken.StartArray)
            {
                while (jsonReader.Read() && jsonReader.TokenType != Newtonsoft.Json.JsonToken.EndArray)
                {
                    object value = null;
                    switch (jsonReader.TokenType)
                    {
                        case Newtonsoft.Json.JsonToken.StartObject:
                        {
                            value = this.GetObjectOn(jsonReader);
                        } break;
                        case Newtonsoft.Json.JsonToken.StartArray:
                        {
                            value = this.GetArrayOn(jsonReader);
                        } break;
                        case Newtonsoft.Json.JsonToken.String:
                        {
                            value = this.GetStringOn(jsonReader);
                        } break;
                        case Newtonsoft.Json.JsonToken.Boolean:
                        {
                            value = this.GetBooleanOn(jsonReader);
                        } break;
                        case Newtonsoft.Json.JsonToken.Date:
                        {
                            value = this.GetDateOn(jsonReader);
                        } break;
                        case Newtonsoft.Json.JsonToken.Float:
                        {
                            value = this.GetDoubleOn(jsonReader);
                        } break;
                        case Newtonsoft.Json.JsonToken.Integer:
                        {
                            value = this.GetIntegerOn(jsonReader);
                        } break;
                    }
                    // JSON null elements and token kinds not listed above produce no value and are
                    // skipped, so indices in Objects can differ from element positions in the
                    // source text.
                    if (value != null)
                    {
                        this.AddObject(value);
                    }
                }
            }
        }
        public override void WriteOn(Newtonsoft.Json.JsonWriter jsonWriter)
        {
            jsonWriter.WriteStartArray();
            if (this.Objects != null)
            {
                foreach (object obj in this.Objects)
                {
                    this.WriteObjectOn(jsonWriter, obj);
                }
            }
            jsonWriter.WriteEndArray();
        }
        /// <summary>
        /// Never returns null; input that does not start with an array gives an instance whose
        /// Objects is null.
        /// </summary>
        public static Melvazo.HttpServer.Modules.JsonArray Parse(string data)
        {
            Melvazo.HttpServer.Modules.JsonArray jsonArray = new Melvazo.HttpServer.Modules.JsonArray();
            jsonArray.Load(data);
            return jsonArray;
        }
    }
}
