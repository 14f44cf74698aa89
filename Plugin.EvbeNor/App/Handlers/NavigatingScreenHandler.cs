/*
 * Adjusts bonus-point payments whenever the front end navigates to the payment screen. The
 * constructor subscribes OnNavigatingToPaymentScreen to
 * PluginContext.Notifications.NavigatingToPaymentScreen and keeps that subscription until Dispose.
 * For an order with a customer, the handler first removes any payment of the bonus payment type.
 * It then settles on a points reserve and adds a single bonus payment for that amount. Any
 * exception is logged instead of propagating back into the navigation event.
 */
using Plugin.EvbeNor.App.Extensions;
using Serilog;
using System;
using System.Linq;
using System.Reactive.Disposables;

namespace Plugin.EvbeNor.App.Handlers
{
    public class NavigatingScreenHandler : IDisposable
    {
        readonly IDisposable _subscriptions;

        internal NavigatingScreenHandler()
        {
            CompositeDisposable disposable = new CompositeDisposable();

            disposable.Add(PluginContext.Notifications.NavigatingToPaymentScreen.Subscribe(OnNavigatingToPaymentScreen));

            _subscriptions = disposable;
        }

        private void OnNavigatingToPaymentScreen((Resto.Front.Api.Data.Orders.IOrder order, Resto.Front.Api.Data.Organization.IPointOfSale point, Resto.Front.Api.IOperationService service
            , Resto.Front.Api.UI.IViewManager view, Resto.Front.Api.OperationContexts.INavigatingToPaymentScreenOperationContext context) arg)
        {
            try
            {
                // Orders for which CheckWithBonuses is not true are left untouched, as are orders
                // without a customer below.
                if (arg.order.CheckWithBonuses() == true)
                {
                    var serverPaymentType = PluginContext.Operations.GetBonusPaymentType();

                    if (arg.order.GetCustomer() != null)
                    {
                        try
                        {
                            // The removal has its own try, so a failure here is only logged and
                            // the reserve and re-add steps below still run. All matching items are
                            // deleted in one edit session and submitted together.
                            if (arg.order.Payments.Any(item => item.Type.Id == serverPaymentType.Id))
                            {
                                var editSession = PluginContext.Operations.CreateEditSession();

                                arg.order.Payments.Where(item => item.Type.Id == serverPaymentType.Id).ToList().ForEach(item => editSession.DeletePaymentItem(item, arg.order));

                                PluginContext.Operations.SubmitChanges(PluginContext.Credentials, editSession);
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Information("Попытка удаления бонусов закончилась ошибкой: {ErrorMessage}", ex.Message);
                        }

                        // The reserve becomes the smaller of the stored and the freshly calculated
                        // amount. It is written back only when it goes down or was missing.
                        // Example: stored 300 and calculated 200 gives 200, and the reserve is set
                        // to 200; stored 100 and calculated 200 keeps 100 without a write.
                        decimal resultBonus = 0;
                        var currentBonusReserve = arg.order.GetPointsReserve();
                        var calculatedBonus = arg.order.CalcPointsReserve(arg.service);

                        if (!currentBonusReserve.HasValue || calculatedBonus < currentBonusReserve.Value)
                        {
                            resultBonus = calculatedBonus;
                            arg.order.SetPointsReserve(calculatedBonus, arg.service);
                        }
                        else
                        {
                            resultBonus = currentBonusReserve.Value;
                        }

                        // A zero or negative reserve leaves nothing to pay with points, so the
                        // handler stops after the deletion above.
                        if (resultBonus <= 0)
                        {
                            return;
                        }

                        // The customer's main phone becomes the credential, or null when no phone
                        // is marked IsMain; the search is limited to guests.
                        var additionalData = new Resto.Front.Api.Data.Payments.IikoCard51PaymentItemAdditionalData
                        {
                            Credential = arg.order.GetCustomer().Phones.FirstOrDefault(item => item.IsMain)?.Value,
                            SearchScope = Resto.Front.Api.Data.Payments.IikoCard51SearchScope.Guests
                        };

                        // This checks the order returned by GetCurrentVersion rather than
                        // arg.order, so a bonus payment is added only when none is present there.
                        // The payment is added through arg.service, whereas the deletion above
                        // went through PluginContext.Operations.
                        if (!arg.order.GetCurrentVersion().Payments.Any(item => item.Type.Id == serverPaymentType.Id))
                        {
                            var order = arg.order.GetCurrentVersion();

                            if (resultBonus > 0)
                            {
                                var session = arg.service.CreateEditSession();

                                session.AddPaymentItem(resultBonus, additionalData, serverPaymentType, order);

                                arg.service.SubmitChanges(PluginContext.Credentials, session);
                            }
                            else
                            {
                                Log.Information("Оплата баллами не была добавлена так как расчет суммы баллов составил: {CurrentSum}", resultBonus);
                            }
                        }
                        else
                        {
                            Log.Information("Оплата баллами не была добавлена, так как в заказе {OrderNum}:{OrderId} уже добавлен этот тип оплаты.", arg.order.Number, arg.order.Id);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // The exception's own message is used as the log template.
                Log.Error(exception, exception.Message);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _subscriptions?.Dispose();
            }
        }

        ~NavigatingScreenHandler()
        {
            Dispose(false);
        }
    }
}
