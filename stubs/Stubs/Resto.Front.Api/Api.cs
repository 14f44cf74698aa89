// Stand-in for iikoFront's API (Resto.Front.Api): not served by any registry; written from the plugin's calls.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public static class PluginContext
    {
        public static ILog Log { get; set; }
        public static IOperationService Operations { get; set; }
        public static INotificationService Notifications { get; set; }
        public static IPluginIntegrationService Integration { get; set; }
        public static System.IServiceProvider Services { get; set; }
        public static ILicensingService Licensing { get; set; }
    }

    public interface IFrontPlugin : IDisposable { }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void Error(string message, Exception e);
    }

    public interface ILicensingService { bool IsModuleLicensed(int moduleId); }

    public interface IPluginIntegrationService { string GetConfigsDirectoryPath(); }

    public interface IReceiptPrinter { }

    public interface IChequeTaskProcessor
    {
        void BeforeDoCheckAction(ChequeTask chequeTask, ICashRegisterInfo device, IViewManager viewManager);
        void AfterDoCheckAction(ChequeTask chequeTask, ICashRegisterInfo device, IViewManager viewManager);
    }

    public interface IOperationService
    {
        ITerminal GetHostTerminal();
        IRestaurant GetHostRestaurant();
        ITerminalSettings GetHostTerminalSettings();
        IReadOnlyList<IOrder> GetOrders(bool includeDeleted = false, bool includeDeletedItems = false);
        IOrder GetOrderById(Guid id);
        IOrder TryGetOrderById(Guid id);
        IClient GetClientById(Guid id);
        IClient TryGetClientById(Guid id);
        IClient TryGetClientByPhone(ICredentials credentials, string phone);
        ICredentials AuthenticateByPin(string pin);
        IReadOnlyList<IPaymentType> GetPaymentTypes();
        IReadOnlyList<ICafeSession> GetCafeSessions();
        IEditSession CreateEditSession();
        void SubmitChanges(ICredentials credentials, IEditSession editSession);
        string TryGetOrderExternalDataByKey(IOrder order, string key);
        void AddClientToOrder(ICredentials credentials, IOrder order, IClient client);
        void TryEditCurrentOrder(Action<(IOrder order, IOperationService os, IViewManager vm)> editAction);
        IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor processor);
    }

    public interface IEditSession
    {
        void AddOrderExternalData(string key, string value, bool isPublic, IOrder order);
        void AddPaymentItem(decimal sum, IikoCard51PaymentItemAdditionalData additionalData, IPaymentType paymentType, IOrder order);
        void DeletePaymentItem(IPaymentItem paymentItem, IOrder order);
    }

    public interface IBillChequePrintingNotification { IDisposable Subscribe(Func<Guid, BillCheque> handler); }

    public interface INotificationService
    {
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
        IObservable<(IOrder order, IUser user, IOperationService os, IViewManager vm)> BeforeOrderBill { get; }
        IBillChequePrintingNotification BillChequePrinting { get; }
        IObservable<(IOrder order, Guid[] childOrderIds, IUser user)> OrderSplittedByCashRegisters { get; }
        IObservable<(IOrder order, IUser user)> OrderStorned { get; }
        IObservable<(IOrder order, IUser user)> BeforeDeleteOrder { get; }
        IObservable<(IReceiptPrinter printer, IViewManager viewManager)> CafeSessionOpening { get; }
        IObservable<(IOrder order, IPointOfSale pos, IOperationService os, IViewManager vm, INavigatingToPaymentScreenOperationContext context)> NavigatingToPaymentScreen { get; }
    }
}
