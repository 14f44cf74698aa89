// Stand-in for iikoFront's API (Resto.Front.Api): not served by any registry; written from the plugin's calls.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Payments;

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus { New, Bill, Closed, Deleted }
    public enum DeliveryStatus { Unconfirmed, New, OnWay, Delivered, Closed, Cancelled }

    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        int Revision { get; }
        OrderStatus Status { get; }
        DateTime OpenTime { get; }
        IReadOnlyList<Guid> CustomerIds { get; }
        IReadOnlyList<IOrderGuestItem> Guests { get; }
        IReadOnlyList<IOrderRootItem> Items { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
        decimal ResultSum { get; }
        decimal ProcessedPaymentsSum { get; }
        Guid? StornedOrderId { get; }
    }

    public interface IDeliveryOrder : IOrder { IClient Client { get; } string Phone { get; } DeliveryStatus DeliveryStatus { get; } }
    public interface IOrderGuestItem { Guid Id { get; } string Name { get; } }
    public interface IOrderRootItem { Guid Id { get; } decimal Amount { get; } decimal ResultSum { get; } }
    public interface IOrderProductItem : IOrderRootItem { IProduct Product { get; } IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; } }
    public interface IOrderModifierItem { IProduct Product { get; } }
    public interface IProduct { Guid Id { get; } string Name { get; } decimal Price { get; } }
    public interface IPaymentItem { Guid Id { get; } IPaymentType Type { get; } decimal Sum { get; } bool IsProcessed { get; } }
}
