/*
 * Starts the plugin: it binds configuration, authenticates with the service, then starts event
 * handlers and timed workers that send orders and restart connections. PluginContext owns one
 * Ninject controller built from PluginContextModule, and each static property asks that kernel for
 * its service on every read. Main.Run first rebinds the EvbeNor config and authenticates, copying
 * a successful response into the plugin and POS configs. Only the main terminal then starts the
 * three queue and restart workers; every terminal registers the handlers and the two
 * connection-restart workers. Everything started is pushed onto the caller's stack; the order
 * handler is also kept in a static field for its restart worker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clients.EvbeNor.Clients;
using Clients.EvbeNor.Models;
using Clients.IikoCard.Pos.Interfaces;
using LazyCache;
using Ninject;
using Ninject.Modules;
using Plugin.EvbeNor.App.DependencyInjection.Controllers;
using Plugin.EvbeNor.App.DependencyInjection.Modules;
using Plugin.EvbeNor.App.Extensions;
using Plugin.EvbeNor.App.Handlers;
using Plugin.EvbeNor.App.Helpers.Config;
using Plugin.EvbeNor.App.Interfaces;
using Plugin.EvbeNor.App.Models;
using Plugin.EvbeNor.App.Processors;
using Plugin.EvbeNor.App.Workers;
using Plugin.Extension;
using Resto.Front.Api;
using Resto.Front.Api.Data.Security;
using Serilog;
using Awesome.Iiko.Cache;
using Awesome.Worker.Base;

namespace Plugin.EvbeNor
{
    public static class PluginContext
    {
        /// <summary>
        /// Static readonly, so the controller and its kernel are created once, when PluginContext
        /// is first used; ResetModule and SetModule pass through to this same controller.
        /// </summary>
        private static readonly NinjectController Controller
            = new NinjectController(new PluginContextModule());

        public static IKernel Kernel => Controller.Kernel;
        /// <summary>
        /// Each property calls Kernel.Get on every read, so whether callers share one instance
        /// depends on the binding's scope; an interface with no binding makes Kernel.Get throw.
        /// </summary>
        public static ILog IikoLogger => Kernel.Get<ILog>();
        public static ICredentials Credentials => Kernel.Get<ICredentials>();
        public static IServiceProvider Services => Kernel.Get<IServiceProvider>();
        public static ILicensingService Licensing => Kernel.Get<ILicensingService>();
        public static IOperationService Operations => Kernel.Get<IOperationService>();
        public static INotificationService Notifications => Kernel.Get<INotificationService>();
        public static IPluginIntegrationService Integration => Kernel.Get<IPluginIntegrationService>();
        public static IEvbeNorConfig EvbeNorConfig => Kernel.Get<IEvbeNorConfig>();
        public static IPluginConfig PluginConfig => Kernel.Get<IPluginConfig>();
        public static IWebServerConfig WebServerConfig => Kernel.Get<IWebServerConfig>();
        public static IPosConfig PosConfig => Kernel.Get<IPosConfig>();
        public static IRegistry Registry => Kernel.Get<IRegistry>();
        public static IPaymentClient PaymentClient => Kernel.Get<IPaymentClient>();
        public static IGuestClient GuestClient => Kernel.Get<IGuestClient>();
        public static IAuthClient AuthClient => Kernel.Get<IAuthClient>();
        public static IOrdersClient OrdersClient => Kernel.Get<IOrdersClient>();
        public static IWebServerHandler WebServerHandler => Kernel.Get<IWebServerHandler>();
        public static IAppCache AppCache => Kernel.Get<IAppCache>();
        public static ICache<OrderForSendingToEvbeNor> OrderForSendingCache => Kernel.Get<ICache<OrderForSendingToEvbeNor>>();

        public static void ResetModule()
        {
            Controller.ResetModule();
        }

        public static void SetModule(NinjectModule module)
        {
            Controller.SetModule(module);
        }
    }

    public static class Main
    {
        /// <summary>
        /// Static so that OrderChangedHandlerRestartWorker can reach the handler created in Run; it
        /// stays null until Run reaches the push below.
        /// </summary>
        public static OrderChangedHandler OrderChangedHandler;

        public static void Run(Stack<IDisposable> subscriptions)
        {
            // Runs before anything subscribes, so handlers and workers see RestaurantCode, Key and
            // the POS settings when authentication succeeded; when it fails, Run still continues
            // with whatever those configs already held.
            UpdatePluginConfigs(Consts.ReleaseType, Consts.ReleaseVersion);

            // On other terminals the sending, web-server-restart and closed-order workers are
            // never created.
            if (PluginContext.Operations.GetHostTerminalSettings().IsMainTerminal)
            {
                Workers.Initialize(subscriptions);
            }

            // Assignment and push happen in one expression, so the static field and the stack hold
            // the same handler instance.
            subscriptions.Push(OrderChangedHandler = new OrderChangedHandler());
            subscriptions.Push(new CafeSessionEventsHandler());
            subscriptions.Push(new NavigatingScreenHandler());
            subscriptions.Push(ChequeTaskProcessor.Register());
            
            // Only the two restart workers are guarded: if the first constructor throws, the
            // second is never created, the error is logged, and everything already on the stack
            // stays there.
            try
            {
                // This constructor also starts the websocket straight away instead of waiting for
                // the first ten-minute tick.
                subscriptions.Push(new WebSocketRestartWorker(TimeSpan.FromMinutes(10)));
                subscriptions.Push(new OrderChangedHandlerRestartWorker(TimeSpan.FromDays(1)));
            }
            catch (Exception e)
            {
                Log.Error(e, e.Message);
            }
        }

        /// <summary>
        /// Replaces the config binding with a singleton that calls Load with releaseType on first
        /// resolve. With demo enabled, Ips {A, B} and DemoIp B give {B, A, B} after Prepend and {B,
        /// A} after Distinct, so the demo address is tried first and never twice. Version.Parse
        /// throws on a malformed version string, and that exception leaves Run.
        /// </summary>
        private static void UpdatePluginConfigs(string releaseType, string pluginVersion)
        {
            PluginContext.Kernel.Bind<IEvbeNorConfig>()
                .ToMethod(context => EvbeNorConfigHelper.Load(releaseType))
                .InSingletonScope();

            var ips = PluginContext.WebServerConfig.Ips;

            if (PluginContext.WebServerConfig.EnabledDemo)
                ips = ips.Prepend(PluginContext.WebServerConfig.DemoIp).Distinct().ToArray();

            // Аутентификация.
            var response = PluginContext.AuthClient.Connect(ips, PluginContext.WebServerConfig.Port,
                Version.Parse(pluginVersion), PluginContext.Operations.GetHostTerminalSettings().IsMainTerminal);

            // A null response, or IsSuccess false or null, leaves every config untouched.
            if (response?.IsSuccess != true)
                return;

            PluginContext.PluginConfig.RestaurantCode = response?.RestaurantCode;
            PluginContext.PluginConfig.JoinUsUrl = response?.JoinUsUrl;
            PluginContext.PluginConfig.Key = response?.Key;

            PluginContext.PosConfig.IsEnabled = response?.PosEnabled;
            PluginContext.PosConfig.Address = response?.PosAddress;
            PluginContext.PosConfig.CredentialsString = response?.CredentialsString;
            PluginContext.PosConfig.Credentials = response?.Credentials;
            PluginContext.PosConfig.Port = response?.PosPort;
            // A missing wallet id is stored as Guid.Empty rather than left unset.
            PluginContext.PosConfig.WalletId = response?.WalletId ?? Guid.Empty;
        }

        /// <summary>
        /// Only disconnects the auth client; the handlers and workers pushed in Run are left on the
        /// caller's stack.
        /// </summary>
        public static void Stop()
        {
            PluginContext.AuthClient.Disconnect(null);
        }
    }
}

namespace Plugin.EvbeNor.App.Workers
{
    /// <summary>
    /// Every tick it takes closed orders opened in the last 24 hours and passes them to
    /// SetOrderGroups with both flags false; with the two-hour interval from Workers, one order
    /// falls in up to twelve consecutive windows.
    /// </summary>
    public class LoadClosedOrdersWorker : BaseWorker
    {
        public LoadClosedOrdersWorker(TimeSpan interval, bool isRun = true) : base(nameof(LoadClosedOrdersWorker), interval, isRun, Log.Logger)
        {
        }

        public override void Elapsed()
        {
            try
            {
                var to = DateTime.Now;
                var from = to.AddDays(-1);

                var notActualOrders = PluginContext.Operations.GetOrders()
                    .Where(item => item.Status == Resto.Front.Api.Data.Orders.OrderStatus.Closed)
                    .Where(x => x.OpenTime >= from && x.OpenTime <= to);

                // The query is deferred, so Count() in the log below runs GetOrders and both
                // filters again.
                PluginContext.OrdersClient.SetOrderGroups(notActualOrders, PluginContext.Operations, false, false);

                Log.Information("Send orders: [ {From}, {To} ]\n  Orders count: {OrdersCount}", from, to, notActualOrders.Count());
            }
            catch (Exception e)
            {
                Log.Error(e, e.Message);
            }
        }
    }

    public class OrderChangedHandlerRestartWorker : BaseWorker
    {
        public OrderChangedHandlerRestartWorker(TimeSpan interval, bool isRun = true) : base(
            nameof(OrderChangedHandlerRestartWorker), interval, isRun, Log.Logger)
        {
        }

        public override void Elapsed()
        {
            try
            {
                // Before Run has assigned the handler, nothing is restarted, yet the message below
                // is still logged.
                Main.OrderChangedHandler?.Restart();
                Log.Information("Order change handler was reloaded according to schedule.");
            }
            catch (Exception e)
            {
                Log.Error(e, e.Message);
            }
        }
    }

    /// <summary>
    /// Every tick it sends each order queued in OrderForSendingCache. If reading the queue throws
    /// DecoderFallbackException, it clears the queue and sends orders taken straight from the front
    /// instead.
    /// </summary>
    public class SendOrdersToBitWorker : BaseWorker
    {
        /// <summary>
        /// Null until the fallback first runs, so until then the normal path's ?.Add records
        /// nothing. Entries are revision numbers only; orders are matched by revision, not by id.
        /// </summary>
        private List<int> _sendedRevisions;

        public SendOrdersToBitWorker(TimeSpan interval, bool isRun = true) 
            : base(nameof(SendOrdersToBitWorker), interval, isRun, Log.Logger)
        {
        }

        /// <summary>
        /// Delivery orders supply their own client and phone. For other orders, the first customer
        /// id is looked up and that client's main phone used; with no customers the id is
        /// Guid.Empty, and a failed lookup leaves the phone empty.
        /// </summary>
        private void SendOrder(Resto.Front.Api.Data.Orders.IOrder order)
        {
            if (order is Resto.Front.Api.Data.Orders.IDeliveryOrder deliveryOrder)
            {
                SendOrder(deliveryOrder.Id.ToString(), deliveryOrder.ToJson(deliveryOrder.Client), deliveryOrder.Revision, deliveryOrder.Phone);
                return;
            }

            var clientId = order.CustomerIds?.FirstOrDefault() ?? Guid.Empty;
            var client = PluginContext.Operations.TryGetClientById(clientId);
            var phone = client?.Phones?.FirstOrDefault(item => item.IsMain)?.Value ?? string.Empty;

            SendOrder(order.Id.ToString(), order.ToJson(client), order.Revision, phone);
        }

        /// <summary>
        /// Runs after a successful send; its two steps have separate try blocks, so a failed guest
        /// update does not stop the bonus limit.
        /// </summary>
        private void SuccessSentOrderAction(Guid orderId, int revision, string phone)
        {
            Log.Information("Order {OrderId} with revision {Revision} has been sent.", orderId, revision);

            try
            {
                if (!string.IsNullOrWhiteSpace(phone))
                {
                    // The plus sign is removed before sending, so "+123" is sent as "123".
                    PluginContext.OrdersClient.SetGuest(orderId, phone.Replace("+", ""));

                    Log.Information(
                        "Guest number {GuestNumber} for order {OrderId} with revision {Revision} has been sent.",
                        phone, orderId, revision);
                }
            }
            catch (Exception e)
            {
                Log.Error(e, e.Message);
            }

            try
            {
                if (PluginContext.PosConfig?.IsEnabled == true)
                {
                    var order = PluginContext.Operations.TryGetOrderById(orderId);

                    if (order != null && order.CustomerIds.Any())
                    {
                        decimal maxBonus;

                        // A positive points reserve wins; otherwise the main payment limit's
                        // MaxSum is used, and 0 if there is none. Reserve 150 gives 150; reserve 0
                        // with MaxSum 300 gives 300.
                        var reserve = order.GetPointsReserve() ?? 0.0m;

                        if (reserve > 0.0m)
                        {
                            maxBonus = reserve;
                        }
                        else
                        {
                            maxBonus = order.GetMainPaymentLimit()?.MaxSum ?? 0.0m;
                        }

                        PluginContext.OrdersClient.SetBonusLimit(orderId, maxBonus);

                        Log.Information(
                            "Bonus limit maxSum {MaxSum} for order {OrderId} with revision {Revision} has been sent.",
                            maxBonus, orderId, revision);
                    }
                }
            }
            catch (Exception e)
            {
                // Bonus-limit failures are logged at Information level and do not stop the caller.
                Log.Information(e, "Не удалось получить бонусные лимиты для отправки из-за ошибки: {ErrorMessage}",
                    e.Message);
            }
        }

        private void SendOrder(string orderIdString, string orderJson, int revision, string phone)
        {
            // A key that is not a Guid throws here; Elapsed's per-item catch then removes that
            // queue entry.
            var orderId = Guid.Parse(orderIdString);
            var res = PluginContext.OrdersClient.SetOrder(orderJson);

            // A null result drops the entry from the queue without retry.
            if (res is null)
            {
                try
                {
                    PluginContext.OrderForSendingCache.Remove(orderIdString);
                }
                catch (Exception e)
                {
                    Logger.Error(e, e.Message);
                }
            }
            else if (res.StatusCode != 0)
            {
                // A nonzero StatusCode counts as sent; a zero code leaves the entry queued for the
                // next tick.
                SuccessSentOrderAction(orderId, revision, phone);

                try
                {
                    var orderForSending = PluginContext.OrderForSendingCache.Get(orderIdString);
                    var revisionForSending = orderForSending?.Revision ?? int.MinValue;
                    // The entry is removed only if its revision is not newer than the one just
                    // sent: after sending 5, a cached 7 stays for the next tick, while a cached 5,
                    // or a missing entry read as int.MinValue, is removed.
                    if (revisionForSending <= revision)
                        PluginContext.OrderForSendingCache.Remove(orderIdString);
                }
                catch (Exception e)
                {
                    Logger.Error(e, e.Message);
                }
            }
        }

        /// <summary>
        /// Snapshot of the revisions of every order the front holds at the moment of the call.
        /// </summary>
        private List<int> LoadRevisions()
        {
            return PluginContext.Operations.GetOrders()
                .Select(item => item.Revision)
                .ToList();
        }

        public override void Elapsed()
        {
            try
            {
                var ordersForSending = PluginContext.OrderForSendingCache.GetAll();

                if (ordersForSending != null && ordersForSending.Any())
                {
                    // ToList copies the queue first, so removing entries inside the loop does not
                    // disturb the enumeration.
                    ordersForSending.ToList().ForEach(item =>
                    {
                        try
                        {
                            if (item.Value == null)
                            {
                                PluginContext.OrderForSendingCache.Remove(item.Key);
                                return;
                            }

                            SendOrder(item.Key, item.Value.OrderJsonData, item.Value.Revision, item.Value.GuestPhone);
                            _sendedRevisions?.Add(item.Value.Revision);
                        }
                        catch (Exception e)
                        {
                            // Any failure while sending removes the entry below, so that order is
                            // not retried from the queue.
                            Logger.Error(e,
                                "Отправка информации о заказа завершилась ошибкой: {ErrorMessage}\n Order Id: {OrderId}\n Order Revision: {OrderRevision}\n Order GuestPhone: {OrderGuestPhone}",
                                e.Message, item.Key, item.Value?.Revision, item.Value?.GuestPhone);
                            PluginContext.OrderForSendingCache.Remove(item.Key);
                        }
                    });
                }
            }
            catch (System.Text.DecoderFallbackException e)
            {
                // Each item's send has its own catch, so this exception can arrive here only while
                // reading the queue itself.
                Logger.Warning(
                    "Отпарвка заказов стандартным методом была нарушена, заказы будут отправлены резервным методом. Ошибка: {ErrorType}: {ErrorMessage}.",
                    nameof(System.Text.DecoderFallbackException), e.Message);

                try
                {
                    PluginContext.OrderForSendingCache.Clear();
                    Logger.Information("Стандартная очередь была отчищена для избежания переполнения.");
                }
                catch (System.IO.FileNotFoundException)
                {
                    // A FileNotFoundException is logged as information and any other error as an
                    // error; either way the fallback below still runs.
                    Logger.Information("Не удалось отчистить стандартную очередь.");
                }
                catch (Exception e1)
                {
                    Logger.Error(e1, "Не удалось отчистить стандартную очередь.");
                }

                // Loaded on the first fallback run and then kept, so every order existing at that
                // moment is treated as sent: the first fallback tick sends almost nothing, and
                // later ticks send only revisions not seen before.
                if (_sendedRevisions == null)
                    _sendedRevisions = LoadRevisions();

                var ordersFromIikoFront = PluginContext.Operations.GetOrders()
                        .Where(item => _sendedRevisions.Contains(item.Revision) == false);

                ordersFromIikoFront.ToList().ForEach(order =>
                {
                    try
                    {
                        SendOrder(order);
                        // Added only when SendOrder does not throw, so a throwing order is retried
                        // on the next tick; null or zero-status results do not throw and are
                        // recorded as sent.
                        _sendedRevisions.Add(order.Revision);
                    }
                    catch (Exception e1)
                    {
                        Logger.Error(e1,
                            "Отправка информации резервным методом о заказа завершилась ошибкой: {ErrorMessage}\n Order Id: {OrderId}\n Order Revision: {OrderRevision}",
                            e1.Message, order.Id, order.Revision);
                    }
                });
            }
            catch (Exception e)
            {
                Logger.Error(e, e.Message);
            }
        }
    }

    /// <summary>
    /// Restarts the web server handler every interval; a failure is logged and the restart is tried
    /// again on the next tick.
    /// </summary>
    public class WebServerRestartWorker : BaseWorker
    {
        public WebServerRestartWorker(TimeSpan interval, bool isRun = true)
            : base(nameof(WebServerRestartWorker), interval, isRun, Log.Logger)
        {
        }

        public override void Elapsed()
        {
            try
            {
                PluginContext.WebServerHandler.Restart();
            }
            catch (Exception e)
            {
                Log.Error(e, e.Message);
            }
        }
    }

    public class WebSocketRestartWorker : BaseWorker
    {
        /// <summary>
        /// Replaced by the handler that Start returns on every restart; if Start ever returns null,
        /// every later tick returns early.
        /// </summary>
        private WebSocketHandlerOld WebSocketHandler { get; set; }

        public WebSocketRestartWorker(TimeSpan interval, bool isRun = true) 
            : base(nameof(WebSocketRestartWorker), interval, isRun, Log.Logger)
        {
            try
            {
                WebSocketHandler = new WebSocketHandlerOld();
                // Calling Elapsed here starts the socket as soon as the worker is built, not after
                // the first interval.
                Elapsed();
            }
            catch (Exception e)
            {
                Logger.Error(e, e.Message);
            }
        }
    
        public override void Elapsed()
        {
            try
            {
                if (WebSocketHandler == null)
                    return;

                try
                {
                    // A failed Stop is logged and Start is still attempted; if Start throws, the
                    // property keeps the old handler and the next tick tries again.
                    WebSocketHandler.Stop();
                }
                catch (Exception e)
                {
                    Logger.Error(e, e.Message);
                }

                WebSocketHandler = WebSocketHandler.Start();
            }
            catch (Exception e)
            {
                Log.Error(e, e.Message);
            }
        }
    }

    public static class Workers
    {
        public static void Initialize(Stack<IDisposable> subscriptions)
        {
            // The three workers are grouped in one CompositeDisposable, so disposing that single
            // stack entry disposes all of them; their intervals are 10 seconds, 1 hour and 2
            // hours.
            var compositeDisposable = new System.Reactive.Disposables.CompositeDisposable
            {
                new SendOrdersToBitWorker(TimeSpan.FromSeconds(10)),
                new WebServerRestartWorker(TimeSpan.FromHours(1)),
                new LoadClosedOrdersWorker(TimeSpan.FromHours(2))
            };

            subscriptions.Push(compositeDisposable);
        }
    }
}
