/*
 * Snapshot of a front order in the loyalty service's JSON format. The constructor copies identity,
 * revision, status, sums, open time and items. Bill code, bonus flag, payment limit, phone and
 * client are settable and keep their defaults unless a caller or a subclass sets them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;

namespace Clients.EvbeNor.Models
{
    /// <summary> Заказ в формате сервиса лояльности.</summary>
    public class Order
    {
        /// <summary>
        /// The copy is made once, so later changes to the front order do not show here.
        /// </summary>
        public Order(IOrder order)
        {
            Id = order.Id;
            Number = order.Number;
            Revision = order.Revision;
            // The status enum is sent as its name text.
            Status = order.Status.ToString();
            ResultSum = order.ResultSum;
            ProcessedPaymentsSum = order.ProcessedPaymentsSum;
            OpenTime = order.OpenTime;
            // A null item list stays null rather than becoming empty. Each root item becomes one
            // OrderItem.
            Items = order.Items?.Select(item => new OrderItem(item)).ToList();
        }

        [JsonProperty("id")] public Guid Id { get; }
        [JsonProperty("number")] public int Number { get; }
        [JsonProperty("revision")] public int Revision { get; }
        [JsonProperty("status")] public string Status { get; }
        [JsonProperty("result_sum")] public decimal ResultSum { get; }
        [JsonProperty("processed_payments_sum")] public decimal ProcessedPaymentsSum { get; }
        [JsonProperty("open_time")] public DateTime OpenTime { get; }
        [JsonProperty("items")] public List<OrderItem> Items { get; }
        /// <summary>
        /// These settable fields default to null, false or null until set.
        /// </summary>
        [JsonProperty("bill_code")] public string BillCode { get; set; }
        [JsonProperty("is_bonuses_spend")] public bool IsBonusesSpend { get; set; }
        [JsonProperty("payment_limit")] public PaymentLimit PaymentLimit { get; set; }
        [JsonProperty("phone")] public string Phone { get; set; }

        /// <summary>
        /// Serialized from the public properties of whatever object implements IClient.
        /// </summary>
        [JsonProperty("client")] public IClient Client { get; set; }
    }
}
