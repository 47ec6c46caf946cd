// Stand-in for the iikoFront plug-in API: order items, compound items and modifiers.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Organization.Sections;

namespace Resto.Front.Api.Data.Orders
{
    /// <summary>A root item of an order.</summary>
    public interface IOrderRootItem
    {
        /// <summary>Id (the kitchen item's BaseOrderItemId).</summary>
        Guid Id { get; }
    }

    /// <summary>A product item.</summary>
    public interface IOrderProductItem : IOrderRootItem
    {
        /// <summary>Product.</summary>
        IProduct Product { get; }
        /// <summary>Amount.</summary>
        decimal Amount { get; }
        /// <summary>Assigned modifiers.</summary>
        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
        /// <summary>Kitchen section.</summary>
        IRestaurantSection Kitchen { get; }
        /// <summary>Custom product name.</summary>
        string ProductCustomName { get; }
        /// <summary>Price.</summary>
        decimal Price { get; }
        /// <summary>Cost.</summary>
        decimal Cost { get; }
        /// <summary>Sum.</summary>
        decimal ResultSum { get; }
        /// <summary>Comment.</summary>
        IOrderItemComment Comment { get; }
        /// <summary>Course.</summary>
        int Course { get; }
        /// <summary>Size.</summary>
        IProductSize Size { get; }
        /// <summary>Status.</summary>
        OrderItemStatus Status { get; }
        /// <summary>Deleted.</summary>
        bool Deleted { get; }
        /// <summary>Guest.</summary>
        IOrderGuest Guest { get; }
        /// <summary>Available simple modifiers.</summary>
        IReadOnlyList<IFixedSimpleModifier> AvailableSimpleModifiers { get; }
        /// <summary>Available group modifiers.</summary>
        IReadOnlyList<IFixedGroupModifier> AvailableGroupModifiers { get; }
    }

    /// <summary>A compound (e.g. half-and-half) item.</summary>
    public interface IOrderCompoundItem : IOrderRootItem
    {
        /// <summary>Primary component.</summary>
        IOrderCompoundItemComponent PrimaryComponent { get; }
        /// <summary>Secondary component, or null.</summary>
        IOrderCompoundItemComponent SecondaryComponent { get; }
        /// <summary>Amount.</summary>
        decimal Amount { get; }
        /// <summary>Common modifiers.</summary>
        IReadOnlyList<IOrderModifierItem> CommonModifiers { get; }
        /// <summary>Kitchen section.</summary>
        IRestaurantSection Kitchen { get; }
        /// <summary>Comment.</summary>
        IOrderItemComment Comment { get; }
        /// <summary>Course.</summary>
        int Course { get; }
        /// <summary>Size.</summary>
        IProductSize Size { get; }
        /// <summary>Status.</summary>
        OrderItemStatus Status { get; }
        /// <summary>Deleted.</summary>
        bool Deleted { get; }
        /// <summary>Guest.</summary>
        IOrderGuest Guest { get; }
        /// <summary>Template.</summary>
        ICompoundItemTemplate Template { get; }
        /// <summary>Available common simple modifiers.</summary>
        IReadOnlyList<IFixedSimpleModifier> AvailableCommonSimpleModifiers { get; }
        /// <summary>Available component simple modifiers.</summary>
        IReadOnlyList<IFixedSimpleModifier> AvailableComponentSimpleModifiers { get; }
        /// <summary>Available common group modifiers.</summary>
        IReadOnlyList<IFixedGroupModifier> AvailableCommonGroupModifiers { get; }
        /// <summary>Available component group modifiers.</summary>
        IReadOnlyList<IFixedGroupModifier> AvailableComponentGroupModifiers { get; }
    }

    /// <summary>A component of a compound item.</summary>
    public interface IOrderCompoundItemComponent
    {
        /// <summary>Id.</summary>
        Guid Id { get; }
        /// <summary>Product.</summary>
        IProduct Product { get; }
        /// <summary>Modifiers.</summary>
        IReadOnlyList<IOrderModifierItem> Modifiers { get; }
        /// <summary>Custom product name.</summary>
        string ProductCustomName { get; }
        /// <summary>Price.</summary>
        decimal Price { get; }
        /// <summary>Cost.</summary>
        decimal Cost { get; }
        /// <summary>Sum.</summary>
        decimal ResultSum { get; }
        /// <summary>Tax percent.</summary>
        decimal? TaxPercent { get; }
    }

    /// <summary>A modifier assigned to an item.</summary>
    public interface IOrderModifierItem
    {
        /// <summary>Id.</summary>
        Guid Id { get; }
        /// <summary>Modifier product.</summary>
        IProduct Product { get; }
        /// <summary>Amount.</summary>
        decimal Amount { get; }
        /// <summary>Kitchen section.</summary>
        IRestaurantSection Kitchen { get; }
        /// <summary>Modifier group.</summary>
        IProductGroup ProductGroup { get; }
        /// <summary>Payable amount.</summary>
        decimal PayableAmount { get; }
        /// <summary>Price.</summary>
        decimal? Price { get; }
        /// <summary>Cost.</summary>
        decimal? Cost { get; }
        /// <summary>Sum.</summary>
        decimal? ResultSum { get; }
        /// <summary>Deleted.</summary>
        bool Deleted { get; }
    }

    /// <summary>Comment of an item.</summary>
    public interface IOrderItemComment
    {
        /// <summary>Text.</summary>
        string Comment { get; }
    }

    /// <summary>A guest of an order.</summary>
    public interface IOrderGuest
    {
        /// <summary>Id.</summary>
        Guid Id { get; }
        /// <summary>Name.</summary>
        string Name { get; }
    }
}
