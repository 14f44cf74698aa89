/*
 * Reads the loyalty programs applicable to an order from the iikoCard POS server.
 */
using System;
using Clients.IikoCard.Pos.Enum;
using Clients.IikoCard.Pos.Interfaces;
using Clients.IikoCard.Pos.Models;
using RestSharp;

namespace Clients.IikoCard.Pos
{
    public class PaymentClient : PosClient, IPaymentClient
    {
        /// <summary>
        /// The order id goes into the path and the mode, as its enum name, into the query.
        /// </summary>
        public IRestResponse<PaymentsData> GetPayments(Guid orderId, DiscountsMode mode) =>
            Get<PaymentsData>(new RestRequest($"pos/orders/{orderId}/payments").AddQueryParameter("mode", mode.ToString()));
    }
}
