/*
 * Restaurant settings received from the loyalty service, serializable to XML and JSON.
 */
using Newtonsoft.Json;
using System.Xml.Serialization;
using Plugin.EvbeNor.App.Interfaces;

namespace Plugin.EvbeNor.App.Models
{
    public class PluginConfig : IPluginConfig
    {
        [XmlElement]
        [JsonProperty("restaurant_code")]
        public string RestaurantCode { get; set; }

        [XmlElement]
        [JsonProperty("join_us_url")]
        public string JoinUsUrl { get; set; }

        [XmlElement]
        [JsonProperty("key")]
        public string Key { get; set; }

        /// <summary>
        /// Every read creates a new object with empty strings rather than nulls, so callers can use
        /// the values without null checks.
        /// </summary>
        public static PluginConfig Default
        {
            get
            {
                var config = new PluginConfig();
                config.RestaurantCode = "";
                config.JoinUsUrl = "";
                config.Key = "";
                return config;
            }
        }
    }
}
