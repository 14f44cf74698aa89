/*
 * A delivery order in the loyalty service format: the base order fields plus client, phone and
 * delivery status.
 */
using Newtonsoft.Json;
using Resto.Front.Api.Data.Orders;

namespace Clients.EvbeNor.Models
{
    /// <summary> Заказ доставки в формате сервиса лояльности.</summary>
    public class DeliveryOrder : Order
    {
        public DeliveryOrder(IDeliveryOrder order) : base(order)
        {
            Client = order.Client;
            Phone = order.Phone;
            // The enum is sent as its name.
            DeliveryStatus = order.DeliveryStatus.ToString();
        }

        /// <summary>
        /// Only the constructor sets this value, and Json.NET still serializes it.
        /// </summary>
        [JsonProperty("delivery_status")] public string DeliveryStatus { get; }
    }
}
