// Stand-in for the iikoFront plug-in API: terminals, cooking places, points of sale, kitchen sections.
using System;
using Resto.Front.Api.Data.Common;

namespace Resto.Front.Api.Data.Organization
{
    /// <summary>Service type of an order type.</summary>
    public enum OrderServiceTypes
    {
        /// <summary>Hall service.</summary>
        Common = 0,
        /// <summary>Delivery by courier.</summary>
        DeliveryByCourier = 1,
        /// <summary>Self-pickup by the client.</summary>
        DeliveryByClient = 2,
        /// <summary>Alias of <see cref="DeliveryByClient"/>.</summary>
        DeliveryPickUp = DeliveryByClient,
        /// <summary>Alias of <see cref="DeliveryByClient"/>.</summary>
        DeliveryTransfer = DeliveryByClient,
        /// <summary>Alias of <see cref="DeliveryByClient"/>.</summary>
        COMBINED_DELIVERY = DeliveryByClient
    }

    /// <summary>A front terminal.</summary>
    public interface ITerminal : IEntity
    {
    }

    /// <summary>A group of terminals with its main terminal.</summary>
    public interface ITerminalsGroup : IEntity
    {
        /// <summary>Name.</summary>
        string Name { get; }
        /// <summary>The main terminal, or null.</summary>
        ITerminal MainTerminal { get; }
    }

    /// <summary>A cooking place type of products.</summary>
    public interface ICookingPlaceType
    {
        /// <summary>Id.</summary>
        Guid Id { get; }
        /// <summary>Name.</summary>
        string Name { get; }
    }

    /// <summary>A point of sale.</summary>
    public interface IPointOfSale
    {
        /// <summary>Name.</summary>
        string Name { get; }
    }
}

namespace Resto.Front.Api.Data.Organization.Sections
{
    /// <summary>A restaurant section (kitchen).</summary>
    public interface IRestaurantSection
    {
        /// <summary>Id.</summary>
        Guid Id { get; }
        /// <summary>Name.</summary>
        string Name { get; }
        /// <summary>The terminals group the section belongs to.</summary>
        ITerminalsGroup TerminalsGroup { get; }
    }
}
