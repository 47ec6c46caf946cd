// Stand-in for the iikoFront plug-in API: payments, discounts and loyalty data of an order.
using System;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;

namespace Resto.Front.Api.Data.Orders
{
    /// <summary>A payment of an order.</summary>
    public interface IPaymentItem
    {
        /// <summary>Id.</summary>
        Guid Id { get; }
        /// <summary>Payment type, or null.</summary>
        IPaymentType Type { get; }
        /// <summary>Sum.</summary>
        decimal Sum { get; }
        /// <summary>Minimum sum.</summary>
        decimal? MinSum { get; }
        /// <summary>Maximum sum.</summary>
        decimal? MaxSum { get; }
        /// <summary>Preliminary.</summary>
        bool IsPreliminary { get; }
        /// <summary>External.</summary>
        bool IsExternal { get; }
        /// <summary>Fiscalized externally.</summary>
        bool IsFiscalizedExternally { get; }
        /// <summary>Processed externally.</summary>
        bool IsProcessedExternally { get; }
        /// <summary>Prepay.</summary>
        bool IsPrepay { get; }
        /// <summary>Status.</summary>
        PaymentItemStatus Status { get; }
        /// <summary>Point of sale, or null.</summary>
        IPointOfSale PointOfSale { get; }
        /// <summary>Additional data.</summary>
        object AdditionalData { get; }
        /// <summary>Organization details.</summary>
        object OrganizationDetailsInfo { get; }
    }

    /// <summary>A discount applied to an order.</summary>
    public interface IDiscountItem
    {
        /// <summary>The discount is a rounding.</summary>
        bool IsRounding { get; }
        /// <summary>Discount sum.</summary>
        decimal DiscountSum { get; }
    }

    /// <summary>iikoCard 5.1 data of an order.</summary>
    public interface IIikoCard51OrderInfo
    {
    }
}
