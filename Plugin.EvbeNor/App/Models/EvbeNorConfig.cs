/*
 * Connection settings of the loyalty service, serializable to XML and JSON. Default gives a fresh
 * instance with an empty token and the development server.
 */
using Newtonsoft.Json;
using System.Xml.Serialization;
using Plugin.EvbeNor.App.Helpers.Config;
using Plugin.EvbeNor.App.Interfaces;

namespace Plugin.EvbeNor.App.Models
{
    public class EvbeNorConfig : IEvbeNorConfig
    {
        [XmlElement]
        [JsonProperty("token")]
        public string Token { get; set; }

        [XmlElement]
        [JsonProperty("server")]
        public string Server { get; set; }

        /// <summary>
        /// Every read creates a new object, so changing one default does not affect later ones.
        /// </summary>
        public static EvbeNorConfig Default
        {
            get
            {
                var config = new EvbeNorConfig();
                config.Token = "";
                config.Server = EvbeNorConfigHelper.DevServer;
                return config;
            }
        }
    }
}
