/*
 * Order calls to the loyalty service, each one a single Send call that returns its response or
 * null. Order ids go into the path as GUID text. For a group of orders, each ordinary order is
 * converted together with the client found by its first customer id; with no customer ids, the
 * lookup uses Guid.Empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plugin.EvbeNor.App.Extensions;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using RestSharp;

namespace Clients.EvbeNor.Clients
{
    public class OrdersClient : BaseClient, IOrdersClient
    {
        /// <summary>
        /// The order JSON is a string, so Send posts it as is.
        /// </summary>
        public IRestResponse SetOrder(string orderJson) => Send(Method.POST, "api/orders", orderJson);

        /// <summary>
        /// Posts {"phone": ...} to the order's guest resource.
        /// </summary>
        public IRestResponse SetGuest(Guid orderId, string phone) => Send(Method.POST, $"api/orders/{orderId}/guest", new { phone });

        /// <summary>
        /// Posts {"max_sum": ...} for the order.
        /// </summary>
        public IRestResponse SetBonusLimit(Guid orderId, decimal maxSum) =>
            Send(Method.POST, $"api/orders/{orderId}/bonus_limit", new { max_sum = maxSum });

        /// <summary>
        /// Sends no body.
        /// </summary>
        public IRestResponse DeleteOrder(Guid orderId) => Send(Method.DELETE, $"api/orders/{orderId}");

        // Заказы конвертируются при сериализации, внутри обработки ошибок
        public IRestResponse SetOrderGroups(IEnumerable<IOrder> orders, IOperationService operationService, bool isDeleted, bool isActual) =>
            Send(Method.POST, "api/orders/groups", new
            {
                orders = orders.Select(order => order is IDeliveryOrder delivery
                    ? delivery.ToBitDeliveryOrder()
                    : order.ToBitOrder(operationService.TryGetClientById(order.CustomerIds?.FirstOrDefault() ?? Guid.Empty))),
                is_deleted = isDeleted,
                is_actual = isActual
            });
    }
}
