// Stand-in for iikoFront's own entities (terminal, users, clients, orders...) kept by the in-memory front.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Stubs.Front
{
    class Named
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; }
    }

    class Terminal : Named, ITerminal, ITerminalSettings { public bool IsMainTerminal { get; set; } }
    class CashRegister : Named, ICashRegisterInfo, IPointOfSale, IReceiptPrinter { }
    class User : Named, IUser, ICredentials { public string Pin; }
    class PaymentType : Named, IPaymentType { }
    class Guest : Named, IOrderGuestItem { }
    class Product : Named, IProduct { public decimal Price { get; set; } }
    class Client : Named, IClient { public IReadOnlyList<IPhone> Phones { get; set; } }
    class Phone : IPhone { public string Value { get; set; } public bool IsMain { get; set; } }
    class ViewManager : IViewManager, INavigatingToPaymentScreenOperationContext { }

    class Restaurant : IRestaurant
    {
        public string Name { get; set; }
        public string CompanyName { get; set; }
        public string DepartmentCode { get; set; }
    }

    class CafeSession : ICafeSession
    {
        public int Number { get; set; }
        public DateTime OpenTime { get; set; }
    }

    class ProductItem : IOrderProductItem
    {
        public Guid Id { get; } = Guid.NewGuid();
        public IProduct Product { get; set; }
        public decimal Amount { get; set; }
        public decimal ResultSum => Amount * Product.Price;
        public IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; } = new IOrderModifierItem[0];
    }

    class Payment : IPaymentItem
    {
        public Guid Id { get; } = Guid.NewGuid();
        public IPaymentType Type { get; set; }
        public decimal Sum { get; set; }
        public bool IsProcessed { get; set; }
        public IikoCard51PaymentItemAdditionalData AdditionalData;
        public Payment Processed() { var p = (Payment)MemberwiseClone(); p.IsProcessed = true; return p; }
    }

    // An order snapshot: every change is applied to a copy with Revision + 1.
    class Order : IOrder
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public int Number { get; set; }
        public int Revision { get; set; } = 1;
        public OrderStatus Status { get; set; }
        public DateTime OpenTime { get; set; } = DateTime.Now;
        public IReadOnlyList<Guid> CustomerIds { get; set; } = new Guid[0];
        public IReadOnlyList<IOrderGuestItem> Guests { get; set; }
        public IReadOnlyList<IOrderRootItem> Items { get; set; }
        public IReadOnlyList<IPaymentItem> Payments { get; set; } = new IPaymentItem[0];
        public decimal ResultSum => Items.Sum(i => i.ResultSum);
        public decimal ProcessedPaymentsSum => Payments.Where(p => p.IsProcessed).Sum(p => p.Sum);
        public Guid? StornedOrderId { get; set; }
        // The order's external data (key -> string), copied on write.
        public Dictionary<string, string> Data = new Dictionary<string, string>();
        public Order Copy() => (Order)MemberwiseClone();
    }

    class DeliveryOrder : Order, IDeliveryOrder
    {
        public IClient Client { get; set; }
        public string Phone { get; set; }
        public DeliveryStatus DeliveryStatus { get; set; }
    }
}
