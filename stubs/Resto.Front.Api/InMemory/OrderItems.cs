// Stand-in for iikoFront's assortment and order items: the product lines the in-memory host creates.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;

namespace Resto.Front.Api.InMemory
{
    /// <summary>
    /// A product line a test puts into a new order: product name, cooking place type, amount,
    /// optional price and modifier names.
    /// </summary>
    public sealed class OrderLine
    {
        /// <summary>Creates a line.</summary>
        public OrderLine(string productName, ICookingPlaceType cookingPlaceType, decimal amount = 1)
        {
            ProductName = productName;
            CookingPlaceType = cookingPlaceType;
            Amount = amount;
        }

        /// <summary>Product name.</summary>
        public string ProductName { get; }
        /// <summary>Cooking place type of the product.</summary>
        public ICookingPlaceType CookingPlaceType { get; }
        /// <summary>Amount.</summary>
        public decimal Amount { get; }
        /// <summary>Price of one unit.</summary>
        public decimal Price { get; set; }
        /// <summary>Names of the assigned modifiers (amount 1 each).</summary>
        public string[] Modifiers { get; set; } = new string[0];
    }

    internal sealed class OrderType : IOrderType
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public OrderServiceTypes OrderServiceType { get; set; }
    }

    internal sealed class CookingPlaceType : ICookingPlaceType
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    internal sealed class Product : IProduct
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public ICookingPlaceType CookingPlaceType { get; set; }
    }

    internal sealed class OrderProductItem : IOrderProductItem
    {
        public Guid Id { get; set; }
        public IProduct Product { get; set; }
        public decimal Amount { get; set; }
        public IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; set; }
        public IRestaurantSection Kitchen { get; set; }
        public string ProductCustomName => null;
        public decimal Price { get; set; }
        public decimal Cost => 0m;
        public decimal ResultSum => Price * Amount;
        public IOrderItemComment Comment => null;
        public int Course => 1;
        public IProductSize Size => null;
        /// <summary>
        /// Whatever is done to the item, this stub always reports it as Printed and not deleted,
        /// with zero cost, course 1 and no guest, comment or size; in iikoFront these properties
        /// follow the item's actual state.
        /// </summary>
        public OrderItemStatus Status => OrderItemStatus.Printed;
        public bool Deleted => false;
        public IOrderGuest Guest => null;
        public IReadOnlyList<IFixedSimpleModifier> AvailableSimpleModifiers { get; } = new IFixedSimpleModifier[0];
        public IReadOnlyList<IFixedGroupModifier> AvailableGroupModifiers { get; } = new IFixedGroupModifier[0];
    }

    internal sealed class OrderModifierItem : IOrderModifierItem
    {
        public Guid Id { get; set; }
        public IProduct Product { get; set; }
        public decimal Amount { get; set; }
        public IRestaurantSection Kitchen { get; set; }
        public IProductGroup ProductGroup => null;
        public decimal PayableAmount => Amount;
        public decimal? Price => 0m;
        public decimal? Cost => 0m;
        public decimal? ResultSum => 0m;
        public bool Deleted => false;
    }
}
