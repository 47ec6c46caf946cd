// Stand-in for the iikoFront plug-in API: products, product groups, compound templates, fixed modifiers.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Organization;

namespace Resto.Front.Api.Data.Assortment
{
    /// <summary>A product.</summary>
    public interface IProduct
    {
        /// <summary>Id.</summary>
        Guid Id { get; }
        /// <summary>Name.</summary>
        string Name { get; }
        /// <summary>The cooking place type.</summary>
        ICookingPlaceType CookingPlaceType { get; }
    }

    /// <summary>A product size.</summary>
    public interface IProductSize
    {
        /// <summary>Name.</summary>
        string Name { get; }
    }

    /// <summary>A product scale.</summary>
    public interface IProductScale
    {
        /// <summary>Name.</summary>
        string Name { get; }
    }

    /// <summary>A product group.</summary>
    public interface IProductGroup
    {
        /// <summary>Id.</summary>
        Guid Id { get; }
        /// <summary>Name.</summary>
        string Name { get; }
    }

    /// <summary>A compound item template.</summary>
    public interface ICompoundItemTemplate
    {
        /// <summary>Id.</summary>
        Guid Id { get; }
        /// <summary>Name.</summary>
        string Name { get; }
        /// <summary>Products may be combined.</summary>
        bool AllowProductsCombining { get; }
        /// <summary>Scale.</summary>
        IProductScale Scale { get; }
    }

    /// <summary>A simple modifier available for a product.</summary>
    public interface IFixedSimpleModifier
    {
        /// <summary>Modifier product.</summary>
        IProduct Product { get; }
        /// <summary>Minimum amount.</summary>
        int MinimumAmount { get; }
        /// <summary>Maximum amount.</summary>
        int MaximumAmount { get; }
        /// <summary>Default amount.</summary>
        int DefaultAmount { get; }
        /// <summary>Free of charge amount.</summary>
        int FreeOfChargeAmount { get; }
        /// <summary>Amount does not follow the parent amount.</summary>
        bool AmountIndependentOfParentAmount { get; }
    }

    /// <summary>A child modifier of a group modifier.</summary>
    public interface IFixedChildModifier
    {
        /// <summary>Modifier product.</summary>
        IProduct Product { get; }
        /// <summary>Minimum amount.</summary>
        int MinimumAmount { get; }
        /// <summary>Maximum amount.</summary>
        int MaximumAmount { get; }
        /// <summary>Default amount.</summary>
        int DefaultAmount { get; }
        /// <summary>Free of charge amount.</summary>
        int FreeOfChargeAmount { get; }
        /// <summary>Amount does not follow the parent amount.</summary>
        bool AmountIndependentOfParentAmount { get; }
    }

    /// <summary>A group modifier available for a product.</summary>
    public interface IFixedGroupModifier
    {
        /// <summary>Modifier group.</summary>
        IProductGroup ProductGroup { get; }
        /// <summary>Minimum amount.</summary>
        int MinimumAmount { get; }
        /// <summary>Maximum amount.</summary>
        int MaximumAmount { get; }
        /// <summary>Child modifiers.</summary>
        IReadOnlyList<IFixedChildModifier> Items { get; }
    }
}
