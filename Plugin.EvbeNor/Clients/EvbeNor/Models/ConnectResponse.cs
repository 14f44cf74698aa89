/*
 * Loyalty service reply to a connect request: the restaurant settings and the POS server settings.
 * The nullable POS fields can be missing from the reply.
 */
using System;
using Clients.IikoCard.Pos.Models;
using Newtonsoft.Json;

namespace Clients.EvbeNor.Models
{
    /// <summary> Ответ сервиса лояльности на подключение: настройки ресторана и POS-сервера.</summary>
    public class ConnectResponse
    {
        [JsonProperty("is_success")] public bool IsSuccess { get; set; }
        [JsonProperty("restaurant_code")] public string RestaurantCode { get; set; }
        [JsonProperty("join_us_url")] public string JoinUsUrl { get; set; }
        [JsonProperty("key")] public string Key { get; set; }
        /// <summary>
        /// Null when the reply has no value, which is not the same as false.
        /// </summary>
        [JsonProperty("pos_enabled")] public bool? PosEnabled { get; set; }
        [JsonProperty("pos_address")] public string PosAddress { get; set; }
        [JsonProperty("credentials_string")] public string CredentialsString { get; set; }
        [JsonProperty("credentials")] public PosCredentials Credentials { get; set; }
        [JsonProperty("pos_port")] public int? PosPort { get; set; }
        /// <summary>
        /// Nullable, unlike PosConfig.WalletId, so a missing wallet can be told apart from
        /// Guid.Empty.
        /// </summary>
        [JsonProperty("wallet_id")] public Guid? WalletId { get; set; }
    }
}
