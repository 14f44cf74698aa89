/*
 * Holds the embedded web server settings, serialized as XML elements named after the properties
 * and as JSON with snake-case names.
 */
using Newtonsoft.Json;
using System.Xml.Serialization;
using Plugin.EvbeNor.App.Interfaces;

namespace Plugin.EvbeNor.App.Models
{
    public class WebServerConfig : IWebServerConfig
    {

        [XmlElement]
        [JsonProperty("demo_ip")]
        public string DemoIp { get; set; }

        [XmlElement]
        [JsonProperty("demo")]
        public bool EnabledDemo { get; set; }

        [XmlElement]
        [JsonProperty("port")]
        public int Port { get; set; }

        [XmlElement]
        [JsonProperty("ips")]
        public string[] Ips { get; set; }

        /// <summary>
        /// Builds a new instance on every access, so callers can change it freely: demo off, empty
        /// DemoIp and Ips, port 9002.
        /// </summary>
        public static WebServerConfig Default
        {
            get
            {
                var config = new WebServerConfig();
                config.DemoIp = "";
                config.EnabledDemo = false;
                config.Port = 9002;
                config.Ips = new string[0];
                return config;
            }
        }
    }
}
