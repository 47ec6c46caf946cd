// Stand-in for the iikoFront plug-in API: orders, delivery orders and order types.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Editors.Stubs;

namespace Resto.Front.Api.Data.Orders
{
    /// <summary>An order.</summary>
    public interface IOrder : IEntity, IOrderStub
    {
        /// <summary>Order number.</summary>
        int Number { get; }
        /// <summary>Status.</summary>
        OrderStatus Status { get; }
        /// <summary>When the order was closed.</summary>
        DateTime? CloseTime { get; }
        /// <summary>Comment.</summary>
        string Comment { get; }
        /// <summary>Order type; null for hall orders.</summary>
        IOrderType OrderType { get; }
        /// <summary>Total sum.</summary>
        decimal ResultSum { get; }
        /// <summary>Root items.</summary>
        IReadOnlyList<IOrderRootItem> Items { get; }
        /// <summary>Payments.</summary>
        IReadOnlyList<IPaymentItem> Payments { get; }
        /// <summary>Applied discounts.</summary>
        IReadOnlyList<IDiscountItem> AppliedDiscounts { get; }
        /// <summary>iikoCard 5.1 data, or null.</summary>
        IIikoCard51OrderInfo IikoCard51Info { get; }
    }

    /// <summary>A delivery order.</summary>
    public interface IDeliveryOrder : IOrder, IDeliveryOrderStub
    {
        /// <summary>The order is marked as a problem.</summary>
        bool HasProblem { get; }
        /// <summary>Where the order came from.</summary>
        string OriginName { get; }
        /// <summary>External delivery id.</summary>
        Guid? DeliveryId { get; }
        /// <summary>Expected delivery time.</summary>
        DateTime? ExpectedDeliverTime { get; }
    }

    /// <summary>An order type.</summary>
    public interface IOrderType
    {
        /// <summary>Id.</summary>
        Guid Id { get; }
        /// <summary>Name.</summary>
        string Name { get; }
        /// <summary>Service type.</summary>
        OrderServiceTypes OrderServiceType { get; }
    }
}
