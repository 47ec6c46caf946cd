// Stand-in for the iikoFront plug-in API: payment types.
using System;

namespace Resto.Front.Api.Data.Payments
{
    /// <summary>Kind of a payment type.</summary>
    public enum PaymentTypeKind
    {
        /// <summary>Cash.</summary>
        Cash,
        /// <summary>Bank card.</summary>
        Card,
        /// <summary>Credit / non-cash.</summary>
        Credit
    }

    /// <summary>A payment type.</summary>
    public interface IPaymentType
    {
        /// <summary>Id.</summary>
        Guid Id { get; }
        /// <summary>Name.</summary>
        string Name { get; }
        /// <summary>Kind.</summary>
        PaymentTypeKind Kind { get; }
        /// <summary>May be combined with other payments.</summary>
        bool IsCombinable { get; }
        /// <summary>Enabled.</summary>
        bool IsEnabled { get; }
        /// <summary>Hidden from the cashier.</summary>
        bool IsHidden { get; }
        /// <summary>Can give change.</summary>
        bool CanDisplayChange { get; }
    }
}
