// Stand-in for iikoFront's edit session: queues changes that InMemoryFront.SubmitChanges applies.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;

namespace Stubs.Front
{
    class EditSession : IEditSession
    {
        public readonly List<(Guid OrderId, Action<Order> Change)> Changes = new List<(Guid, Action<Order>)>();

        public void AddOrderExternalData(string key, string value, bool isPublic, IOrder order) =>
            Changes.Add((order.Id, o => o.Data = new Dictionary<string, string>(o.Data) { [key] = value }));

        public void AddPaymentItem(decimal sum, IikoCard51PaymentItemAdditionalData additionalData, IPaymentType paymentType, IOrder order) =>
            Changes.Add((order.Id, o => o.Payments = o.Payments.Concat(new[] { new Payment { Sum = sum, Type = paymentType, AdditionalData = additionalData } }).ToList()));

        public void DeletePaymentItem(IPaymentItem paymentItem, IOrder order) =>
            Changes.Add((order.Id, o => o.Payments = o.Payments.Where(p => p.Id != paymentItem.Id).ToList()));
    }
}
