/*
 * Queued order data: the guest phone, the order revision and status, and the order already
 * serialized to JSON.
 */
using Newtonsoft.Json;
using Resto.Front.Api.Data.Orders;

namespace Plugin.EvbeNor.App.Models
{
    /// <summary> Заказ в очереди на отправку в сервис лояльности.</summary>
    public class OrderForSendingToEvbeNor
    {
        [JsonProperty("guest_phone")]
        public string GuestPhone { get; set; }

        /// <summary>
        /// The order's revision at the moment it was queued.
        /// </summary>
        [JsonProperty("revision")]
        public int Revision { get; set; }

        [JsonProperty("order_status")]
        public OrderStatus OrderStatus { get; set; }

        [JsonProperty("order_json_data")]
        public string OrderJsonData { get; set; }
    }
}
