/*
 * Hooks into the front's cheque printing. After each cheque action, it looks up the cheque's order
 * and passes it to the order-changed handler held by Main. Delivery orders and ordinary orders go
 * through separate handler methods. The action before printing does nothing. Register returns the
 * front's disposable registration, and disposing it removes the processor.
 */
using System;
using Resto.Front.Api;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;
using Serilog;

namespace Plugin.EvbeNor.App.Processors
{
    /// <summary> Ставит заказ в очередь на отправку сразу после печати фискального чека.</summary>
    public class ChequeTaskProcessor : IChequeTaskProcessor
    {
        /// <summary> Регистрирует обработчик чеков во фронте; освобождение снимает регистрацию.</summary>
        public static IDisposable Register()
        {
            return PluginContext.Operations.RegisterChequeTaskProcessor(new ChequeTaskProcessor());
        }

        public void BeforeDoCheckAction(ChequeTask chequeTask, ICashRegisterInfo device, IViewManager viewManager)
        {
        }

        public void AfterDoCheckAction(ChequeTask chequeTask, ICashRegisterInfo device, IViewManager viewManager)
        {
            try
            {
                // A cheque without an OrderId gives no order. TryGetOrderById may also give null,
                // and then nothing is forwarded.
                var order = chequeTask.OrderId == null ? null : PluginContext.Operations.TryGetOrderById(chequeTask.OrderId.Value);
                // The handler is read once so both branches use the same instance. A null handler
                // skips the call.
                var handler = Main.OrderChangedHandler;

                // The delivery check comes first because a delivery order is also an order.
                if (order is IDeliveryOrder deliveryOrder)
                {
                    handler?.OnDeliveryOrderChanged(deliveryOrder);
                }
                else if (order != null)
                {
                    handler?.OnOrderChanged(order);
                }
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed so they do not propagate into the front's cheque
                // processing.
                Log.Error(e, "Обработка события {EventName} завершилась ошибкой: {ErrorMessage}", nameof(AfterDoCheckAction), e.Message);
            }
        }
    }
}
