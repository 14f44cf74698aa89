/*
 * Calls that send orders, guest phones, bonus limits and deletions to the loyalty service. Every
 * call returns the raw response or null.
 */
using System;
using System.Collections.Generic;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using RestSharp;

namespace Clients.EvbeNor.Clients
{
    /// <summary> Передача заказов в сервис лояльности.</summary>
    public interface IOrdersClient
    {
        IRestResponse SetOrder(string orderJson);

        IRestResponse SetGuest(Guid orderId, string phone);

        IRestResponse SetBonusLimit(Guid orderId, decimal maxSum);

        IRestResponse DeleteOrder(Guid orderId);

        /// <summary>
        /// The flags are sent unchanged with the group of orders.
        /// </summary>
        IRestResponse SetOrderGroups(IEnumerable<IOrder> orders, IOperationService operationService, bool isDeleted, bool isActual);
    }
}
