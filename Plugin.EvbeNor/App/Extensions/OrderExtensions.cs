/*
 * Extension methods that keep plugin values on POS orders as JSON external data under fixed keys,
 * work out how many bonus points a guest may spend on an order, and turn orders into
 * loyalty-service models serialized as JSON. A check-in clears the bonus flag, attaches the guest
 * by phone, refreshes the payment limits and stores a points reserve. The refresh reads the
 * program limit from the payment client and the balance from the guest client, and saves both on
 * the order. Later, ToJson reads those stored values back to fill the bill code, the spend flag
 * and the maximum payable sum. Every write goes through TrySetExternalData, which retries while
 * the order is locked by another edit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Clients.IikoCard.Pos;
using Clients.IikoCard.Pos.Enum;
using Clients.IikoCard.Pos.Exceptions;
using Clients.IikoCard.Pos.Models;
using Newtonsoft.Json;
using Plugin.EvbeNor.App.Models;
using Polly;
using Polly.Timeout;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using Serilog;

namespace Plugin.EvbeNor.App.Extensions
{
    public static class OrderExtensions
    {
        /// <summary>
        /// External-data keys shared by the setters and getters below; a value written under one
        /// key is only visible to readers that use the same constant.
        /// </summary>
        private const string WithBonusesKey = "WithBonuses";
        private const string MainPaymentLimitKey = "MainPaymentLimit";
        private const string ParentOrderIdKey = "ParentOrderId";
        private const string ClientBalanceKey = "ClientBalance";
        private const string PointsReserveKey = "PointsReserve";

         /// <summary>
        /// Обертка метода установки данных в заказ с обработкой ошибок
        /// </summary>
        public static IOrder TrySetExternalData<T>(this IOrder order, string key, T data, IOperationService operationService)
        {
            // A null order is returned unchanged, so chained calls such as AsWithBonuses do not
            // fail here.
            if (order == null)
                return order;
            // Declared outside the lambdas so each attempt's result is captured, and so the log
            // calls below can include it.
            OrderExternalData<T> externalData = null;
            // Retries only EntityAlreadyInUseException: 20 retries spaced 5 seconds apart, so up
            // to 21 attempts and about 100 seconds of waiting before the exception reaches the
            // catch blocks below.
            var setPolicy = Policy.Handle<EntityAlreadyInUseException>()
                .WaitAndRetry(5 * 4, _ => TimeSpan.FromSeconds(5),
                (ex, timeSpan, retryNumber, context) =>
                {
                    // Runs before each wait, logging the exception type, the delay and the 1-based
                    // retry number.
                    Log.Information("Set external data failed. ErrorType={ErrorType}. ErrorMessage={ErrorMessage}. " +
                        "Waiting {TimeSpan} before retrying. Attempt number {RetryNumber}.",
                        ex.GetType(), ex.Message, timeSpan, retryNumber);
                });
            try
            {
                // First path: write through the caller's operation service. A RemotingException or
                // an exhausted lock retry moves to the fallbacks below.
                setPolicy.Execute(() => externalData = order.SetExternalData(key, data, operationService));
            }
            catch (System.Runtime.Remoting.RemotingException)
            {
                // After a RemotingException from the caller's service, the same retry loop runs
                // again with the plugin-wide operation service.
                try
                {
                    setPolicy.Execute(() => externalData = order.SetExternalData(key, data, PluginContext.Operations));
                }
                catch (EntityAlreadyInUseException)
                {
                    // If the plugin service also finds the order locked after all retries, the
                    // write goes through the edit of the current order instead, using the
                    // operation service that edit provides.
                    try
                    {
                        // Item2 of the callback argument is the operation service used for
                        // SetExternalData here. A NotSupportedException from this route is logged
                        // and swallowed, so the method still returns normally without the value
                        // written.
                        PluginContext.Operations.TryEditCurrentOrder(arg => externalData = order.SetExternalData(key, data, arg.Item2));
                    }
                    catch (NotSupportedException exc)
                    {
                        Log.Information("External data not set to order {OrderNum}:{OrderId} key:{Key} data:{@Data}: {ErrorMessage}",
                    order.Number, order.Id, key, externalData, exc.Message);
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "External data not set to order {OrderNum}:{OrderId} key:{Key} data:{@Data}: {ErrorMessage}",
                            order.Number, order.Id, key, externalData, ex.Message);
                        // Rethrows anything other than NotSupportedException. An exception thrown
                        // inside a catch block is not caught by the sibling catch clauses of the
                        // same try.
                        throw;
                    }
                }
            }
            catch (EntityAlreadyInUseException)
            {
                try
                {
                    // Same fallback as above, reached when the first retry loop, run on the
                    // caller's service, gives up on a locked order.
                    PluginContext.Operations.TryEditCurrentOrder(arg => externalData = order.SetExternalData(key, data, arg.Item2));
                }
                catch (NotSupportedException exc)
                {
                    Log.Information("External data not set to order {OrderNum}:{OrderId} key:{Key} data:{@Data}: {ErrorMessage}",
                order.Number, order.Id, key, externalData, exc.Message);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "External data not set to order {OrderNum}:{OrderId} key:{Key} data:{@Data}: {ErrorMessage}",
                        order.Number, order.Id, key, externalData, ex.Message);
                    throw;
                }
            }
            catch (Exception ex)
            {
                // Any other failure from the first attempt is logged and propagated to the caller.
                Log.Error(ex, "External data not set to order {OrderNum}:{OrderId} key:{Key} data:{@Data}: {ErrorMessage}",
                    order.Number, order.Id, key, externalData, ex.Message);
                throw;
            }

            // Returns the instance that was passed in, not a refreshed copy, so callers that need
            // the new revision must call GetCurrentVersion.
            return order;
        }

        /// <summary>
        /// Установка внешних данных для заказа
        /// </summary>
        public static OrderExternalData<T> SetExternalData<T>(this IOrder order, string key, T data, IOperationService operationService)
        {
            // Null order returns null, and TrySetExternalData then treats the call as done.
            if (order == null)
                return null;
            // Reloads the order by id so the edit session targets its latest revision.
            order = order.GetCurrentVersion();
            // The value is wrapped so every key is stored as an object with a Data field, which is
            // the shape GetExternalData deserializes.
            var externalData = new OrderExternalData<T>
            {
                Data = data
            };
            var json = externalData.ToJson(Formatting.None);
            // One edit session per write: the data is added, then submitted through the same
            // operation service that created the session.
            var session = operationService.CreateEditSession();
            session.AddOrderExternalData(key, json, true, order);
            session.SubmitChanges(operationService);
            Log.Information("Set external data to order {OrderNum}:{OrderId} key:{Key} data:{@Data}",
                order.Number, order.Id, key, externalData);
            return externalData;
        }

        /// <summary>
        /// Получение данных установленных внешних данных для заказа по ключу
        /// </summary>
        public static T GetExternalData<T>(this IOrder order, string key)
        {
            // An absent key is read as the JSON "{}", so the wrapper deserializes with no Data
            // value set instead of failing on a null string.
            var json = PluginContext.Operations.TryGetOrderExternalDataByKey(order, key) ?? "{}";
            return json.FromJson<OrderExternalData<T>>().Data;
        }

        /// <summary>
        /// Получение признака, что заказ может быть пропущен
        /// </summary>
        public static bool CanIgnored(this IOrder order)
        {
            // The order is flagged when at least one root item matches; an order with no items
            // gives false.
            if (order == null)
                throw new ArgumentNullException(nameof(order));
            return order.Items.Any(item => item.CanIgnored());
        }

        /// <summary>
        /// Получение признака, что заказ может быть пропущен
        /// </summary>
        private static bool CanIgnored(this IOrderRootItem orderItem)
        {
            try
            {
                // A root item that is not a product item makes the cast yield null, so the
                // property access throws and the catch below reports false for that item.
                var item = orderItem as IOrderProductItem;
                // Matches, ignoring case, either the product's own name or the name of any
                // assigned modifier against the same fixed phrase.
                return item.Product.Name.Equals("Приятного аппетита", StringComparison.OrdinalIgnoreCase) ||
                    item.AssignedModifiers.Any(item => item.Product.Name.Equals("Приятного аппетита", StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Неудалось получить информацию о позиции: {@Position}", orderItem);
                return false;
            }
        }

        /// <summary>
        /// Получение кода заказа
        /// </summary>
        public static string GetOrderCode(this IOrder order)
        {
            try
            {
                // Delivery orders and null orders get no code, and the caller GetBillCode turns
                // that into an empty string.
                if (order == null || order is IDeliveryOrder)
                    return null;
                // Uses the cafe session with the highest number. With no sessions, FirstOrDefault
                // yields null, the next line throws, and the catch returns an empty string.
                var cafeSession = PluginContext.Operations.GetCafeSessions().OrderByDescending(item => item.Number).FirstOrDefault();
                var day = cafeSession.OpenTime.Day;
                var month = cafeSession.OpenTime.Month * 100;

                // Example: order number 57 with a session opened on day 14 of month 3 gives 57 +
                // 14 + 300 = 371. Taken modulo 10000 and padded to 4 digits, that is "0371".
                var number = ((order.Number + day + month) % 10000).ToString("0000");
                // Reorders the padded digits as 2nd, 4th, 1st, 3rd: "0371" becomes "3107".
                return $"{number[1]}{number[3]}{number[0]}{number[2]}";
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Не удалось получить код заказа: {ErrorMessage}", ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Проставляет признак списания бонусов для заказа
        /// </summary>
        public static IOrder AsWithBonuses(this IOrder order)
        {
            try
            {
                // Refreshes the payment limits and client balance before setting the flag, so a
                // bonus spend has current limits stored. Any exception leaves the order unchanged
                // in the caller's hands.
                return order.UpdatePaymentLimits().TrySetExternalData(WithBonusesKey, true, PluginContext.Operations);
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
                return order;
            }
        }

        /// <summary>
        /// Удаляет признак списания бонусов для заказа
        /// </summary>
        public static IOrder AsWithoutBonuses(this IOrder order)
        {
            try
            {
                // Stores false rather than removing the key. CheckWithBonuses treats false and
                // absent the same way.
                return order.TrySetExternalData(WithBonusesKey, false, PluginContext.Operations);
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
                return order;
            }
        }

        /// <summary>
        /// Проверяет признак списания бонусов для заказа
        /// </summary>
        public static bool CheckWithBonuses(this IOrder order)
        {
            try
            {
                // Read as nullable so that a missing key, null and false all give false; only a
                // stored true counts.
                var isWithBonuses = order.GetExternalData<bool?>(WithBonusesKey);
                return isWithBonuses is true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Получение актуальной версии заказа
        /// </summary>
        public static IOrder GetCurrentVersion(this IOrder order)
        {
            // A null order is looked up by Guid.Empty.
            return PluginContext.Operations.GetOrderById(order?.Id ?? Guid.Empty);
        }

        /// <summary>
        /// Ассоцирует клиента к заказу
        /// </summary>
        public static IOrder AddClient(this IOrder order, string guestPhone)
        {
            // The order is reloaded first, and that reloaded instance is both passed to
            // AddClientToOrder and returned.
            order = order.GetCurrentVersion();
            var client = PluginContext.Operations.TryGetClientByPhone(PluginContext.Credentials, guestPhone);
            // The phone must match a known client; otherwise the check-in stops with an exception
            // before anything is changed.
            if (client == null)
                throw new InvalidOperationException("Номер телефона гостя не найден в системе");
            try
            {
                PluginContext.Operations.AddClientToOrder(PluginContext.Credentials, order, client);
            }
            catch (EntityAlreadyInUseException)
            {
                // If the order is locked, the client is added through the edit of the current
                // order, using that edit's operation service from Item2.
                PluginContext.Operations.TryEditCurrentOrder(arg => arg.Item2.AddClientToOrder(PluginContext.Credentials, order, client));
            }
            return order;
        }

        /// <summary>
        /// Устанавливает id родительского заказа для заказа
        /// </summary>
        public static IOrder SetParentId(this IOrder order, Guid parentOrderId, IOperationService operationService = null)
        {
            // With no service given, the plugin-wide one is used. Parent ids are how
            // GetChildOrders and DoCheckin find orders split from one original.
            return order.TrySetExternalData(ParentOrderIdKey, parentOrderId, operationService ?? PluginContext.Operations);
        }

        /// <summary>
        /// Получает id родительского заказа для заказа
        /// </summary>
        public static Guid? GetParentId(this IOrder order)
        {
            // Null when no parent id was ever stored.
            return order.GetExternalData<Guid?>(ParentOrderIdKey);
        }

        /// <summary>
        /// Получает дочерние заказы
        /// </summary>
        public static IEnumerable<IOrder> GetChildOrders(this Guid orderId)
        {
            // Reads the stored parent id of every non-delivery order. The result is lazy, so each
            // enumeration queries the orders again.
            return PluginContext.Operations.GetOrders(false, false)
                .Where(item => item is not IDeliveryOrder)
                .Where(item => item.GetParentId() == orderId);
        }

        /// <summary>
        /// Получает информацию о бонусной программе
        /// </summary>
        public static ApplicableMarketingCampaignInfo GetWallet(this IOrder order, Guid walletId)
        {
            // Asks the payment client for payment infos with discounts applied. A null response,
            // null Data or null Infos all end as WalletIdNotFoundException below.
            var data = PluginContext.PaymentClient.GetPayments(order.Id, DiscountsMode.Apply)?.Data;
            var paymentInfos = data?.Infos?.Where(info => info.WalletId == walletId);
            // Null and empty are both treated as "wallet not found", which UpdatePaymentLimits
            // retries.
            if (paymentInfos == null)
                throw new WalletIdNotFoundException();
            if (!paymentInfos.Any())
                throw new WalletIdNotFoundException();
            // Among infos for the wallet, the first one that carries a payment limit is returned;
            // if none does, the caller gets PaymentLimitNotFoundException.
            var paymentInfo = paymentInfos.FirstOrDefault(item => item.PaymentLimit != null);
            if (paymentInfo == null)
                throw new PaymentLimitNotFoundException();
            if (paymentInfo.PaymentLimit == null)
                throw new PaymentLimitNotFoundException();
            return paymentInfo;
        }

        /// <summary>
        /// Обновляем лимиты оплаты
        /// </summary>
        public static IOrder UpdatePaymentLimits(this IOrder order, IOperationService operationService = null)
        {
            // A null service falls back to the plugin-wide operations; the same service is used
            // for all writes in this method.
            operationService ??= PluginContext.Operations;
            // Outer 3-second timeout that wraps the retry policy below, whose 10 retries at 500 ms
            // could otherwise wait 5 seconds in total.
            var timeoutPolicy = Policy.Timeout(3);
            /// Повтор до трех секунд
            var checkPolicy = Policy.Handle<WalletIdNotFoundException>().OrInner<PaymentLimitNotFoundException>()
                .WaitAndRetry(10, _ => TimeSpan.FromMilliseconds(500), (ex, timeSpan, retryNumber, context) =>
                {
                    Log.Information("Get limits failed. Error: {Error}. Waiting {TimeSpan} before retrying. Attempt number {RetryNumber}. ",
                        ex.GetType().Name, timeSpan, retryNumber);
                });
            // Every failure path below stores a zero limit, so GetMainPaymentLimit returns MaxSum
            // 0 and CalcPointsReserve then returns zero instead of reusing an older limit.
            try
            {
                /// Актуализируем заказ
                order = order.GetCurrentVersion();
                // Для быстрого создания заказа устанавливаем задержку
                Thread.Sleep(TimeSpan.FromSeconds(1));
                // Without a configured wallet id, nothing is fetched or stored, and the refreshed
                // order is returned as is.
                var walletId = PluginContext.PosConfig?.WalletId;
                if (walletId is not null)
                {
                    // Получаем данные программы лояльности
                    var payment = timeoutPolicy.Wrap(checkPolicy).Execute(() => order.GetWallet(walletId.Value));
                    // The program name is used to pick the guest's matching wallet, and the limit
                    // is stored unchanged under the main-limit key.
                    var programName = payment.ProgramName;
                    var limit = payment.PaymentLimit;
                    // Only the customer's phone marked as main is used; without one the stored
                    // balance is left as it was.
                    var phone = order.GetCustomer()?.Phones.FirstOrDefault(item => item.IsMain)?.Value;
                    // запрашиваем баллы клиента
                    if (!string.IsNullOrWhiteSpace(phone))
                    {
                        var walletResponse = PluginContext.GuestClient.GetWallets(phone, SearchScopeMode.Local);
                        // The wallet is matched by program name, ignoring case. No matching
                        // wallet, or a null wallet list, stores a balance of 0.
                        var balance = walletResponse.Data.Wallets?.FirstOrDefault(item => item.Name.Equals(programName, StringComparison.OrdinalIgnoreCase))?.Balance ?? 0.0M;
                        order.TrySetExternalData(ClientBalanceKey, balance, operationService);
                    }
                    // Записываем обновленный лимит в доп. данные
                    order.TrySetExternalData(MainPaymentLimitKey, limit, operationService);
                }
                return order;
            }
            catch (TimeoutRejectedException)
            {
                // A timeout stores a zero limit so that no bonus spend is allowed on stale data.
                Log.Information("Не удалось обновить бонусные лимиты для заказа {OrderNumber}:{OrderId} из-за ошибки: {ExceptionName}", order.Number, order.Id, nameof(TimeoutRejectedException));
                order.TrySetExternalData(MainPaymentLimitKey, new PaymentLimit { MaxSum = 0, MinSum = 0 }, operationService);
                return order;
            }
            catch (WalletIdNotFoundException)
            {
                Log.Information("Не удалось обновить бонусные лимиты для заказа {OrderNumber}:{OrderId} из-за ошибки: {ExceptionName}", order.Number, order.Id, nameof(WalletIdNotFoundException));
                order.TrySetExternalData(MainPaymentLimitKey, new PaymentLimit { MaxSum = 0, MinSum = 0 }, operationService);
                return order;

            }
            catch (PaymentLimitNotFoundException)
            {
                Log.Information("Не удалось обновить бонусные лимиты для заказа {OrderNumber}:{OrderId} из-за ошибки: {ExceptionName}", order.Number, order.Id, nameof(PaymentLimitNotFoundException));
                order.TrySetExternalData(MainPaymentLimitKey, new PaymentLimit { MaxSum = 0, MinSum = 0 }, operationService);
                return order;
            }
            catch (Exception ex)
            {
                // Unexpected errors are logged as warnings and handled like the known failures: a
                // zero limit is stored and the order is returned.
                Log.Warning(ex, "Не удалось обновить бонусные лимиты для заказа {OrderNumber}:{OrderId} из-за ошибки: {ErrorMessage}", order.Number, order.Id, ex.Message);
                order.TrySetExternalData(MainPaymentLimitKey, new PaymentLimit { MaxSum = 0, MinSum = 0 }, operationService);
                return order;
            }
        }

        /// <summary>
        /// Возвращает основной лимит платежей
        /// </summary>
        public static PaymentLimit GetMainPaymentLimit(this IOrder order)
        {
            try
            {
                // Returns null when the stored JSON cannot be read; a missing key also gives no
                // limit object.
                return order.GetExternalData<PaymentLimit>(MainPaymentLimitKey);
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Получает клиента
        /// </summary>
        public static IClient GetCustomer(this IOrder order)
        {
            // Delivery orders carry their client directly. Other orders use the first customer id,
            // which is looked up by id.
            if (order is IDeliveryOrder deliveryOrder)
                return deliveryOrder.Client;
            // No customer ids, or a null list, gives null, which callers treat as "no guest".
            if (order.CustomerIds?.Any() == true)
            {
                var customerId = order.CustomerIds.First();
                return PluginContext.Operations.GetClientById(customerId);
            }
            return null;
        }

        /// <summary>
        /// Выполнение чекина заказа
        /// </summary>
        public static void DoCheckin(this IOrder order, string guestPhone, out decimal outLimit)
        {
            // Delegates to the id-based overload, which reloads the order by id.
            order.Id.DoCheckin(guestPhone, out outLimit);
        }

        /// <summary>
        /// Выполнение чекина заказа
        /// </summary>
        public static void DoCheckin(this Guid orderIikoId, string guestPhone, out decimal outLimit)
        {
            // The out value starts at zero so the split branch can add each child's reserve to it.
            outLimit = default;
            /// Проверка чекина в сплит заказ
            var order = PluginContext.Operations.TryGetOrderById(orderIikoId);
            // A missing order is taken to have been split: check-in is done on every child whose
            // stored parent id equals this id.
            if (order is null)
            {
                var splitOrders = GetChildOrders(orderIikoId);
                if (splitOrders.Any())
                {
                    foreach (var split in splitOrders)
                    {
                        DoCheckin(split, guestPhone, out var splitLimit);
                        // Example: two children with reserves of 120 and 80 report a total of 200.
                        outLimit += splitLimit;
                    }
                    Log.Warning("Произведен чекин через приложение гостя (или чат бот) " +
                        "в сплит заказ.\nId исходного заказа: {ParentOrderId}\nId дочерних заказов: {childOrderIds}",
                        orderIikoId, splitOrders.Select(item => item.Id).ToArray());
                    return;
                }
                // No order and no children with this parent id means the id is unknown.
                throw new EntityNotFoundException(orderIikoId, typeof(IOrder));
            }
            order = order.GetCurrentVersion();
            // Order of steps: the bonus flag is cleared first, then the guest is attached, so the
            // reserve below sees the new customer.
            order = order.AsWithoutBonuses()
                   .AddClient(guestPhone);
            // The reserve is stored on the order, where GetPaymentLimit later prefers it over the
            // main limit.
            var limit = order.CalcPointsReserve();
            order.SetPointsReserve(limit);
            outLimit = limit;
        }

        /// <summary>
        /// Рассчитывает резерв баллов для оплаты заказа
        /// </summary>
        public static decimal CalcPointsReserve(this IOrder order, IOperationService operationService = null)
        {
            // Amount still unpaid. Example: ResultSum 1000 with 200 already paid gives 800; zero
            // or less means there is nothing to reserve.
            var limit = order.ResultSum - order.ProcessedPaymentsSum;
            if (limit <= decimal.Zero)
                return decimal.Zero;
            // Refreshes the stored limit and balance. The unpaid amount above was taken from the
            // order before this refresh.
            order = order.UpdatePaymentLimits(operationService);
            // Example: a stored MaxSum of 500 gives remain 500. A failed refresh stores 0, which
            // ends the calculation here with zero.
            var remain = order.GetMainPaymentLimit()?.MaxSum ?? 0.0M;
            if (remain <= decimal.Zero)
                return decimal.Zero;
            // Other open orders (New or Bill) of the same customer, excluding this order and its
            // parent. If this order has no customer, the id comparison never matches and the list
            // is empty.
            var otherOrders = PluginContext.Operations.GetOrders(false, false)
                .Where(item => item.Id != order.Id && item.Id != order.GetParentId())
                .Where(item => item.Status == OrderStatus.New || item.Status == OrderStatus.Bill)
                .Where(item => item.GetCustomer() != null && item.GetCustomer().Id == order.GetCustomer()?.Id)
                .ToList();
            otherOrders.ForEach(item =>
            {
                // id заказов совпадают у дочерних заказов установленных iiko и offline бекендом
                // в одном из этих заказов была попытка установки резерва
                if (item.GetParentId() != null && item.GetParentId() == order.GetParentId() && item.GetPointsReserve() == order.GetPointsReserve())
                {
                    Log.Information("Была произведена корректировака при расчете общего резерва так как резервы дочерних заказов совпали.");
                    item.SetPointsReserve(null, operationService);
                }
            });
            // Points already held by the customer's other orders; an order with no reserve counts
            // as 0.
            var alreadyReserve = otherOrders.Sum(item => item.GetPointsReserve() ?? 0.0M);
            var balance = order.GetGuestBalance();
            // A balance below the points already reserved yields zero rather than a negative
            // reserve.
            if (balance < alreadyReserve)
            {
                Log.Warning("Общий резерв баллов превысил баланс гостя! Вероятно не удалось запросить баланс гостя. Order:{OrderNum}:{OrderId}", order.Number, order.Id);
                return decimal.Zero;
            }
            // Example: balance 1000 minus 300 reserved elsewhere leaves 700. Capped by remain 500,
            // that gives 500; capped by the unpaid 800, it stays 500.
            var limitBalance = balance - alreadyReserve;
            limitBalance = limitBalance <= remain ? limitBalance : remain;
            if (limitBalance > limit)
                limitBalance = limit;
            return limitBalance;
        }

        /// <summary>
        /// Устанавливает баллы, зарезервированные для оплаты заказа
        /// </summary>
        public static IOrder SetPointsReserve(this IOrder order, decimal? value, IOperationService operationService = null)
        {
            // Null is accepted and stored, which is how CalcPointsReserve clears a sibling's
            // reserve.
            return order.TrySetExternalData(PointsReserveKey, value, operationService ?? PluginContext.Operations);
        }

        /// <summary>
        /// Получает баллы, зарезервированные для оплаты заказа
        /// </summary>
        public static decimal? GetPointsReserve(this IOrder order)
        {
            try
            {
                // Null when the key is missing or a read error is caught.
                return order.GetExternalData<decimal?>(PointsReserveKey);
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Получает сохраненный баланс гостя
        /// </summary>
        public static decimal GetGuestBalance(this IOrder order)
        {
            try
            {
                // Read as non-nullable, so a missing key gives the value the wrapper holds without
                // Data. Read errors give 0.
                return order.GetExternalData<decimal>(ClientBalanceKey);
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Получает код счета заказа
        /// </summary>
        private static string GetBillCode(this IOrder order)
        {
            try
            {
                // Null and whitespace codes both become an empty string, so the model always gets
                // a non-null bill code.
                var billCode = order.GetOrderCode();
                return string.IsNullOrWhiteSpace(billCode) ? string.Empty : billCode;
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
                return string.Empty;
            }
        }
        
        /// <summary>
        /// Получение признака, что для заказа будут списаны баллы
        /// </summary>
        private static bool GetIsBonusesSpend(this IOrder order)
        {
            try
            {
                // Wraps CheckWithBonuses with its own catch so a failure while building the model
                // reads as "no bonuses".
                return order.CheckWithBonuses();
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Получает лимит оплаты для модельки сервиса лояльности
        /// </summary>
        private static Clients.EvbeNor.Models.PaymentLimit GetPaymentLimit(this IOrder order)
        {
            try
            {
                // A positive stored reserve wins. Example: reserve 150 and main limit 500 give
                // MaxSum 150. A null or zero reserve falls back to the main limit of 500, and with
                // neither, MaxSum is 0.
                var maxSum = 0.0M;
                var orderReserve = order.GetPointsReserve();
                if (orderReserve > decimal.Zero)
                    maxSum = orderReserve ?? 0.0M;
                else
                    maxSum = order.GetMainPaymentLimit()?.MaxSum ?? 0.0M;

                // MinSum is always 0 in the model, whatever minimum the stored main limit holds.
                return new Clients.EvbeNor.Models.PaymentLimit { MaxSum = maxSum, MinSum = 0 };
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
                return new Clients.EvbeNor.Models.PaymentLimit { MaxSum = 0, MinSum = 0 };
            }
        }

        /// <summary>
        /// Конвертирует нативный заказ в модельку сервиса лояльности
        /// </summary>
        public static Clients.EvbeNor.Models.Order ToBitOrder(this IOrder order, IClient client)
        {
            // Bill code, spend flag and limit come from the helpers above, each of which returns a
            // default on error, so building the model does not fail on them.
            var bitOrder = new Clients.EvbeNor.Models.Order(order)
            {
                BillCode = order.GetBillCode(),
                IsBonusesSpend = order.GetIsBonusesSpend(),
                PaymentLimit = order.GetPaymentLimit()
            };
            try
            {
                // Client and phone are only set for non-delivery orders when a client is given;
                // the phone is the client's first one, or an empty string.
                if (order is not IDeliveryOrder && client is not null)
                {
                    bitOrder.Client = client;
                    bitOrder.Phone = client.Phones?.FirstOrDefault()?.Value ?? string.Empty;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
            }
            return bitOrder;
        }

        /// <summary>
        /// Конвертирует нативный заказ доставки в модельку сервиса лояльности
        /// </summary>
        public static Clients.EvbeNor.Models.DeliveryOrder ToBitDeliveryOrder(this IDeliveryOrder order)
        {
            var bitOrder = new Clients.EvbeNor.Models.DeliveryOrder(order)
            {
                BillCode = order.GetBillCode(),
                IsBonusesSpend = order.GetIsBonusesSpend(),
                PaymentLimit = order.GetPaymentLimit()
            };
            return bitOrder;
        }

        /// <summary>
        /// Конвертирует нативный заказ в JSON модельки сервиса лояльности
        /// </summary>
        public static string ToJson(this IOrder order, IClient client)
        {
            // Delivery orders go through their own model, and the client argument is not used on
            // that branch.
            var deliveryOrder = order as IDeliveryOrder;
            if (deliveryOrder is not null)
            {
                var deliveryBitOrder = deliveryOrder.ToBitDeliveryOrder();
                Log.Information("Delivery order {OrderNumber}:{OrderId} has been transferred to queue for sending.\n" +
                    " BillCode:{BillCode}\n" +
                    " IsBonusesSpend:{IsBonusesSpend}\n" +
                    " Phone:{Phone}\n" +
                    " MaxSum:{MaxSum}\n" +
                    " Status:{Status}\n" +
                    " Revision:{Revision}",
                    order.Number, order.Id, deliveryBitOrder.BillCode,
                    deliveryBitOrder.IsBonusesSpend, deliveryBitOrder.Phone,
                    deliveryBitOrder.PaymentLimit?.MaxSum, order.Status, order.Revision);
                return deliveryBitOrder.ToJson(Formatting.Indented);
            }
            var bitOrder = order.ToBitOrder(client);
            Log.Information("Order {OrderNumber}:{OrderId} has been transferred to queue for sending.\n" +
                " BillCode:{BillCode}\n" +
                " IsBonusesSpend:{IsBonusesSpend}\n" +
                " Phone:{Phone}\n" +
                " MaxSum:{MaxSum}\n" +
                " Status:{Status}\n" +
                " Revision:{Revision}",
                order.Number, order.Id, bitOrder.BillCode,
                bitOrder.IsBonusesSpend, bitOrder.Phone,
                bitOrder.PaymentLimit?.MaxSum, order.Status, order.Revision);
            // Both branches log the key fields first, then return indented JSON of the model.
            return bitOrder.ToJson(Formatting.Indented);
        }
    }
}
