/*
 * iikoCard POS server settings, serializable to XML and JSON, with a Default for a disabled
 * server.
 */
using System;
using Clients.IikoCard.Pos.Models;
using Newtonsoft.Json;
using System.Xml.Serialization;
using Plugin.EvbeNor.App.Interfaces;

namespace Plugin.EvbeNor.App.Models
{
    public class PosConfig : IPosConfig
    {
        [XmlElement]
        [JsonProperty("enabled")]
        public bool? IsEnabled { get; set; }

        [XmlElement]
        [JsonProperty("address")]
        public string Address { get; set; }

        [XmlElement]
        [JsonProperty("credentials_string")]
        public string CredentialsString { get; set; }

        [XmlElement]
        [JsonProperty("credentials")]
        public PosCredentials Credentials { get; set; }

        [XmlElement]
        [JsonProperty("port")]
        public int? Port { get; set; }

        [XmlElement]
        [JsonProperty("wallet_id")]
        public Guid WalletId { get; set; }

        /// <summary>
        /// The default is a new disabled config with an empty address and credentials string and an
        /// empty wallet id. Port and Credentials stay null, and PosClient then builds an address
        /// without a port and sends null login data.
        /// </summary>
        public static PosConfig Default
        {
            get
            {
                var config = new PosConfig();
                config.IsEnabled = false;
                config.Address = "";
                config.CredentialsString = "";
                config.WalletId = Guid.Empty;
                return config;
            }
        }
    }
}
