/*
 * Reads one model configuration from a JSON object. The "super" value becomes Super, and each
 * property of the "map" object becomes a Map entry. Loading happens once, in the constructor.
 */
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace Melvazo.HttpServer.Modules
{
    public class ModelConfig
    {
        #region Constructors

        public ModelConfig(JObject config)
        {
            Load(config);
        }

        #endregion

        #region Properties

        public string Super { get; set; }

        public Dictionary<string, string> Map { get; set; }

        #endregion

        #region Methods

        private void Load(JObject config)
        {
            // Casting an absent key to string yields null, so Super is null when "super" is
            // missing.
            Super = (string)config["super"];
            Map = new Dictionary<string, string>();
            // config must contain a "map" object. For example {"map":{"date":"DOCDATE"}} gives
            // Map["date"] = "DOCDATE".
            foreach (JProperty prop in ((JObject)config["map"]).Properties())
            {
                Map.Add(prop.Name, (string)prop.Value);
            }
        }

        #endregion
    }
}
