/*
 * Holds a generic JSON object as a string-keyed dictionary and reads and writes it as Newtonsoft
 * tokens. Parse runs Load and ReadOn, which advances to the first token and lets GetOn collect
 * each property's value through the base class reader. WriteOn and ToString turn the dictionary
 * back into JSON. Values stays null until the first AddValue, so readers must handle a null
 * dictionary or use GetValue.
 */
namespace Melvazo.HttpServer.Modules
{
    public class JsonObject : Melvazo.HttpServer.Modules.JsonObjectBase
    {
        public JsonObject()
        {
        }
        public System.Collections.Generic.Dictionary<string, object> Values { get; private set; }
        /// <summary>
        /// The last write wins for a repeated key, so parsing {"a":1,"a":2} keeps only the value
        /// read last.
        /// </summary>
        public void AddValue(string key, object value)
        {
            if (this.Values == null)
            {
                this.Values = new System.Collections.Generic.Dictionary<string, object>();
            }
            if (this.Values.ContainsKey(key))
            {
                this.Values[key] = value;
            }
            else
            {
                this.Values.Add(key, value);
            }
        }
        /// <summary>
        /// Returns null both for a missing key and for a stored null, so the two cases can't be
        /// told apart.
        /// </summary>
        public object GetValue(string key)
        {
            if (this.Values != null && this.Values.ContainsKey(key))
            {
                return this.Values[key];
            }
            return null;
        }
        public override void ReadOn(Newtonsoft.Json.JsonReader jsonReader)
        {
            if (!jsonReader.Read())
            {
                return;
            }
            this.GetOn(jsonReader);
        }
        /// <summary>
        /// Expects the reader to sit on StartObject. Properties whose value reads as null are not
        /// stored, so they do not appear when the object is written back out.
        /// </summary>
        public void GetOn(Newtonsoft.Json.JsonReader jsonReader)
        {
            if (jsonReader.TokenType == Newtonsoft.Json.JsonToken.StartObject)
            {
                while (jsonReader.Read() && jsonReader.TokenType != Newtonsoft.Json.JsonToken.EndObject)
                {
                    if (jsonReader.TokenType == Newtonsoft.Json.JsonToken.PropertyName)
                    {
                        var key = jsonReader.Value as string;
                        object value = this.ReadObjectOn(jsonReader);
                        if (value != null)
                        {
                            this.AddValue(key, value);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Each value is written by the base class helper, in the dictionary's enumeration order.
        /// </summary>
        public override void WriteOn(Newtonsoft.Json.JsonWriter jsonWriter)
        {
            jsonWriter.WriteStartObject();
            if (this.Values != null)
            {
                foreach (var entry in this.Values)
                {
                    jsonWriter.WritePropertyName(entry.Key);
                    this.WriteObjectOn(jsonWriter, entry.Value);
                }
            }
            jsonWriter.WriteEndObject();
        }
        public override string ToString()
        {
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
            using (Newtonsoft.Json.JsonWriter jsonWriter = new Newtonsoft.Json.JsonTextWriter(new System.IO.StringWriter(stringBuilder)))
            {
                jsonWriter.Formatting = Newtonsoft.Json.Formatting.Indented;
                this.WriteOn(jsonWriter);
            }
            return stringBuilder.ToString();
        }
        private void Load(string data)
        {
            using (Newtonsoft.Json.JsonReader jsonReader = new Newtonsoft.Json.JsonTextReader(new System.IO.StringReader(data)))
            {
                this.ReadOn(jsonReader);
            }
        }
        /// <summary>
        /// Never returns null; input that is not an object gives an instance whose Values is null.
        /// </summary>
        public static Melvazo.HttpServer.Modules.JsonObject Parse(string data)
        {
            Melvazo.HttpServer.Modules.JsonObject jsonObject = new Melvazo.HttpServer.Modules.JsonObject();
            jsonObject.Load(data);
            return jsonObject;
        }
    }
}
