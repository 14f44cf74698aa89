/*
 * Reacts to the front end's order notifications. On the main terminal, each changed order that is
 * not deleted is saved as a snapshot in a sending cache keyed by order id, with regular and
 * delivery orders handled separately. Every terminal also sets a parent id on orders, refreshes
 * payment limits before billing, adds a QR-code footer to bill cheques, logs splits, and deletes
 * orders remotely when they are storned or about to be deleted. Each successful remote deletion
 * adds the id to an in-memory list, and the main-terminal filters drop later change events for
 * those ids. All subscriptions sit in one composite disposable, which Restart rebuilds and Dispose
 * releases.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Xml.Linq;
using Plugin.EvbeNor.App.Extensions;
using Plugin.EvbeNor.App.Models;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using Serilog;
using IOrder = Resto.Front.Api.Data.Orders.IOrder;
using IDeliveryOrder = Resto.Front.Api.Data.Orders.IDeliveryOrder;
using IOperationService = Resto.Front.Api.IOperationService;

namespace Plugin.EvbeNor.App.Handlers
{
    public class OrderChangedHandler : IDisposable
    {
        /// <summary>
        /// Disposing this one object unsubscribes every handler at once. Restart and Dispose both
        /// rely on this.
        /// </summary>
        private IDisposable _subscriptions;

        /// <summary>
        /// Ids that OnDeleteOrder deleted on the remote service. The main-terminal OrderChanged
        /// filters read this list, so those orders are not cached again.
        /// </summary>
        private readonly List<Guid> DeletedOrdersIds;

        internal OrderChangedHandler()
        {
            DeletedOrdersIds = new List<Guid>();
            // Subscribing happens inside the constructor, so the filters that read
            // DeletedOrdersIds can run as soon as it returns. That is why the list is created
            // first.
            SetUp();
        }

        public void Restart()
        {
            // The old subscriptions are released before new ones are made. Otherwise each
            // notification would reach two sets of handlers.
            _subscriptions?.Dispose();
            _subscriptions = null;
            SetUp();
        }

        private void SetUp()
        {
            // The terminal role is read on every SetUp, so a Restart picks up a changed
            // main-terminal setting.
            if (PluginContext.Operations.GetHostTerminalSettings().IsMainTerminal)
            {
                // OrderChanged is split by type into two streams. Both skip orders with Deleted
                // status and orders whose ids were already deleted remotely. The shared handlers
                // follow.
                _subscriptions = new CompositeDisposable
                {
                    PluginContext.Notifications.OrderChanged
                                 .Select(e => e.Entity)
                                 .Where(item => !DeletedOrdersIds.Contains(item.Id))
                                 .Where(item => item.Status != OrderStatus.Deleted)
                                 .Where(item => item is not IDeliveryOrder)
                                 .Subscribe(OnOrderChanged, OnError),
                    PluginContext.Notifications.OrderChanged
                                 .Select(e => e.Entity)
                                 .Where(item => !DeletedOrdersIds.Contains(item.Id))
                                 .Where(item => item.Status != OrderStatus.Deleted)
                                 .Where(item => item is IDeliveryOrder)
                                 .Select(item => item as IDeliveryOrder)
                                 .Subscribe(OnDeliveryOrderChanged, OnError),
                    PluginContext.Notifications.OrderChanged.Subscribe(SetParentId),
                    PluginContext.Notifications.BeforeOrderBill.Subscribe(OnBeforeOrderBill),
                    PluginContext.Notifications.BillChequePrinting.Subscribe(OnBillChequePrinting),
                    PluginContext.Notifications.OrderSplittedByCashRegisters.Subscribe(OnOrderSplitByCashRegisters),
                    PluginContext.Notifications.OrderStorned.Subscribe(arg => OnDeleteOrder(arg.Item1)),
                    PluginContext.Notifications.BeforeDeleteOrder.Subscribe(arg => OnDeleteOrder(arg.Item1))
                };
            }
            else
            {
                // Other terminals cache nothing. They only set parent ids, handle billing, cheques
                // and split logging, and delete orders.
                _subscriptions = new CompositeDisposable
                {
                    PluginContext.Notifications.OrderChanged.Subscribe(SetParentId),
                    PluginContext.Notifications.BillChequePrinting.Subscribe(OnBillChequePrinting),
                    PluginContext.Notifications.BeforeOrderBill.Subscribe(OnBeforeOrderBill),
                    PluginContext.Notifications.OrderSplittedByCashRegisters.Subscribe(OnOrderSplitByCashRegisters),
                    PluginContext.Notifications.OrderStorned.Subscribe(arg => OnDeleteOrder(arg.Item1)),
                    PluginContext.Notifications.BeforeDeleteOrder.Subscribe(arg => OnDeleteOrder(arg.Item1))
                };
            }
        }

        /// <summary>
        /// Event-args entry point. A missing order is ignored without logging; any other failure is
        /// logged.
        /// </summary>
        private void SetParentId(EntityChangedEventArgs<IOrder> eventArgs)
        {
            try
            {
                SetParentId(eventArgs.Entity);
            }
            catch (EntityNotFoundException)
            {
            }
            catch (Exception e)
            {
                Log.Error(e, "Обработка события {EventName} завершилась ошибкой: {ErrorMessage}", nameof(SetParentId), e.Message);
            }
        }

        /// <summary>
        /// Makes an order its own parent when it has none, passing no operation service. If the
        /// order is in use or the change is not supported, the exception is swallowed and the order
        /// stays without a parent id until a later change event or the pre-bill step tries again.
        /// </summary>
        private void SetParentId(IOrder order)
        {
            try
            {
                if (order.GetParentId() == null)
                {
                    order.SetParentId(order.Id, null);
                }
            }
            catch (EntityAlreadyInUseException)
            {
            }
            catch (NotSupportedException)
            {
            }
        }

        /// <summary>
        /// Only the order and the operation service are passed on; the user and view manager are
        /// not used.
        /// </summary>
        private void OnBeforeOrderBill((IOrder Order, IUser User, IOperationService OperationService, IViewManager ViewManager) arg)
        {
            try
            {
                OnBeforeOrderBill(arg.Order, arg.OperationService);
            }
            catch (Exception e)
            {
                Log.Error(e, "Обработка события {EventName} завершилась ошибкой: {ErrorMessage}", nameof(OnBeforeOrderBill),
                          e.Message);
            }
        }

        /// <summary>
        /// Delivery orders are left alone. For any other order, the parent id is set with the
        /// supplied operation service before payment limits are updated.
        /// </summary>
        private void OnBeforeOrderBill(IOrder order, IOperationService os)
        {
            if (order is IDeliveryOrder)
            {
                return;
            }

            if (order.GetParentId() == null)
            {
                order.SetParentId(order.Id, os);
            }

            order.UpdatePaymentLimits(os);
        }

        /// <summary>
        /// Deletes the order and, for a storno, the original order it reverses. For example, storno
        /// order B of order A gives the list [B, A]. Ids are handled one after another, and an
        /// exception stops the rest.
        /// </summary>
        private void OnDeleteOrder(IOrder order)
        {
            try
            {
                var orderIdList = new List<Guid> { order.Id };

                if (order.StornedOrderId != null)
                {
                    orderIdList.Add(order.StornedOrderId.Value);
                }

                orderIdList.ForEach(
                    (orderId) =>
                    {
                        // Nothing is recorded when the response is not successful, so that order
                        // still passes the change filters.
                        var response = PluginContext.OrdersClient.DeleteOrder(orderId);
                        if (response.IsSuccessful)
                        {
                            // Recording the id makes the main terminal ignore later change events
                            // for it. Removing the cache entry under the same string key drops its
                            // pending snapshot.
                            DeletedOrdersIds.Add(orderId);

                            PluginContext.OrderForSendingCache.Remove(orderId.ToString());
                        }
                    }
                );
            }
            catch (Exception e)
            {
                Log.Error(e, "Обработка события {EventName} завершилась ошибкой: {ErrorMessage}", nameof(OnDeleteOrder),
                          e.Message);
            }
        }

        private void OnOrderSplitByCashRegisters((IOrder Order, Guid[] ChildOrderIds, IUser User) arg)
        {
            try
            {
                OnOrderSplitByCashRegisters(arg.Order, arg.ChildOrderIds);
            }
            catch (Exception e)
            {
                Log.Error(e, "Обработка события {EventName} завершилась ошибкой: {ErrorMessage}",
                          nameof(OnOrderSplitByCashRegisters), e.Message);
            }
        }

        /// <summary>
        /// Only logs the parent and child ids; nothing else is changed.
        /// </summary>
        private void OnOrderSplitByCashRegisters(IOrder parentOrder, Guid[] childOrderIds)
        {
            Log.Information("Заказ {ParentOrderNum}:{ParentOrderId} был разделен на {ChildOrderIds}", parentOrder.Number,
                            parentOrder.Id, childOrderIds);
        }

        /// <summary>
        /// An empty BillCheque, which adds nothing to the cheque, is returned for delivery orders,
        /// for orders with a customer attached, and on any error. That includes the order id not
        /// being found, because Single then throws.
        /// </summary>
        private BillCheque OnBillChequePrinting(Guid orderId)
        {
            try
            {
                var order = PluginContext.Operations
                                         .GetOrders(false, false)
                                         .Single(item => item.Id == orderId);

                if (order is IDeliveryOrder)
                {
                    return new BillCheque();
                }

                // A null CustomerIds makes the check null rather than true, so such orders still
                // get the footer.
                if (order.CustomerIds?.Any() == true)
                {
                    return new BillCheque();
                }

                return OnBillChequePrinting(order);
            }
            catch (Exception e)
            {
                Log.Error(e, "Обработка события {EventName} завершилась ошибкой: {ErrorMessage}", nameof(OnBillChequePrinting),
                          e.Message);

                return new BillCheque();
            }
        }

        /// <summary>
        /// Gives one of three results: no order code means an empty cheque; no join URL means an
        /// empty "doc" after-footer; otherwise the footer carries the QR code.
        /// </summary>
        private BillCheque OnBillChequePrinting(IOrder order)
        {
            var orderCode = order.GetOrderCode();
            if (string.IsNullOrWhiteSpace(orderCode))
            {
                return new BillCheque();
            }

            if (string.IsNullOrWhiteSpace(PluginContext.PluginConfig.JoinUsUrl))
            {
                return new BillCheque() { AfterFooter = new XElement("doc") };
            }

            // With restaurant code R1 and order code 42, the QR query carries R142 and the
            // customer reads R1#42.
            var endOrderCodeForPrinting = $"{PluginContext.PluginConfig.RestaurantCode}{orderCode}";
            var endOrderCodeForCustomer = $"{PluginContext.PluginConfig.RestaurantCode}#{orderCode}";
            // Setting Query replaces any query string that the configured URL already has.
            var joinUsUri = new UriBuilder(PluginContext.PluginConfig.JoinUsUrl) { Query = ("order_code=" + endOrderCodeForPrinting) }.Uri;

            // The QR code holds the join link. Below it, the code with '#' is printed for manual
            // entry.
            var afterFooter = new XElement(
                "doc",
                new XElement("center", new XElement("f0", "Для получения бонусов")),
                new XElement("center", new XElement("f0", "Отсканируйте QR-код")),
                new XElement("qrcode", new XAttribute("size", "medium"), new XAttribute("correction", "medium"), joinUsUri.ToString()),
                new XElement("np"),
                new XElement("center", new XElement("f0", "Или введите код вручную")),
                new XElement("center", new XElement("f2", endOrderCodeForCustomer)),
                new XElement("center", new XElement("f0", "ВАЖНО: используйте код до оплаты заказа"))
                );

            return new BillCheque
            {
                AfterFooter = afterFooter
            };
        }

        internal void OnDeliveryOrderChanged(IDeliveryOrder order)
        {
            try
            {
                // Uses the client's main phone, or an empty string when there is no client, no
                // phones or no main phone.
                var phone = order.Client?.Phones?.FirstOrDefault(item => item.IsMain)?.Value ?? string.Empty;

                GetPaymentLimitAndAddOrderToCache(order, phone, order.Client);
            }
            catch (Exception e)
            {
                Log.Error(e, "Обработка события {EventName} завершилась ошибкой: {ErrorMessage}",
                          nameof(OnDeliveryOrderChanged), e.Message);
            }
            finally
            {
                Log.Information(
                    "DeliveryOrder №{Number} changed\n id:{Id}\n revision:{Revision}\n status:{Status}\n deliveryStatus:{DeliveryStatus}",
                    order.Number, order.Id, order.Revision, order.Status, order.DeliveryStatus);
            }
        }

        internal void OnOrderChanged(IOrder order)
        {
            try
            {
                // With no customer, Guid.Empty is looked up. The null-conditional chain below then
                // gives an empty phone if no client comes back.
                var clientId = order.CustomerIds?.FirstOrDefault() ?? Guid.Empty;
                var client = PluginContext.Operations.TryGetClientById(clientId);
                var phone = client?.Phones?.FirstOrDefault(item => item.IsMain)?.Value ?? string.Empty;

                GetPaymentLimitAndAddOrderToCache(order, phone, client);
            }
            catch (Exception e)
            {
                Log.Error(e, "Обработка события {EventName} завершилась ошибкой: {ErrorMessage}", nameof(OnOrderChanged),
                          e.Message);
            }
            finally
            {
                // Runs in finally, so the change is logged even when caching failed or returned
                // early.
                Log.Information("Order {OrderNumber}:{OrderId} changed. Revision:{Revision}. Status:{Status}",
                                                                order.Number, order.Id, order.Revision, order.Status);
            }
        }

        /// <summary>
        /// The event's order is checked against the current version, and only then is a snapshot
        /// cached.
        /// </summary>
        private void GetPaymentLimitAndAddOrderToCache(IOrder order, string phone, IClient client)
        {
            if (order == null)
            {
                Log.Warning("Был обновлен пустой заказ.");

                return;
            }

            IOrder actualOrder;
            try
            {
                // Fetches the latest state of the order. If the order no longer exists, nothing is
                // cached.
                actualOrder = order.GetCurrentVersion();
            }
            catch (EntityNotFoundException)
            {
                Log.Information("Обработка не существующего заказа. Отправка прервана.");

                return;
            }

            #region Проверка версии заказа

            try
            {
                // Skips stale events. For example, an event at revision 5 while the current
                // revision is 7 is dropped, so an old snapshot does not replace newer data. A null
                // current order counts as revision 0.
                if ((actualOrder?.Revision ?? 0) > order.Revision)
                {
                    Log.Information(
                        "Order №{Number} revision {Revision} not actual (actual: {ActualRevision})",
                        order.Number, order.Revision, actualOrder?.Revision);

                    return;
                }
            }
            catch (EntityNotFoundException)
            {
            }

            #endregion

            // Only orders with guests are cached. Each snapshot holds the phone, revision, status
            // and JSON, under the same id-string key that OnDeleteOrder removes.
            if (order.Guests?.Any() == true)
            {
                PluginContext.OrderForSendingCache.Set(order.Id.ToString(), new OrderForSendingToEvbeNor
                {
                    GuestPhone = phone,
                    Revision = order.Revision,
                    OrderStatus = order.Status,
                    OrderJsonData = order.ToJson(client)
                });
            }
            else
            {
                Log.Warning("Статистический лог. Заказ создан при не известных условиях: {@Order}", order);
            }
        }

        /// <summary>
        /// Error callback for the two main-terminal streams. An Rx error ends that stream until
        /// Restart subscribes again.
        /// </summary>
        private void OnError(Exception exception)
        {
            try
            {
                Log.Error(exception, exception.Message);
            }
            catch (Exception e)
            {
                Log.Error(e, "Обработка события {EventName} завершилась ошибкой: {ErrorMessage}", nameof(OnError),
                          e.Message);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the explicit Dispose path releases the subscriptions. The finalizer's call does
        /// nothing here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _subscriptions?.Dispose();
            }
        }

        ~OrderChangedHandler()
        {
            Dispose(false);
        }
    }
}
