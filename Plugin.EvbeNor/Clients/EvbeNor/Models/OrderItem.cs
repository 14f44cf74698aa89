/*
 * One order line for the loyalty service: product name, amount and result sum.
 */
using Newtonsoft.Json;
using Resto.Front.Api.Data.Orders;

namespace Clients.EvbeNor.Models
{
    /// <summary> Позиция заказа для сервиса лояльности.</summary>
    public class OrderItem
    {
        public OrderItem(IOrderRootItem item)
        {
            // An item that is not a product item, or has no product, gets a null name.
            Name = (item as IOrderProductItem)?.Product?.Name;
            Amount = item.Amount;
            Sum = item.ResultSum;
        }

        [JsonProperty("name")] public string Name { get; }
        [JsonProperty("amount")] public decimal Amount { get; }
        [JsonProperty("sum")] public decimal Sum { get; }
    }
}
