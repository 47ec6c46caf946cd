// Stand-in for the iikoFront plug-in API: order, item and payment statuses.
namespace Resto.Front.Api.Data.Orders
{
    /// <summary>Order status.</summary>
    public enum OrderStatus
    {
        /// <summary>Open order, not printed yet.</summary>
        NotPrinted = 0,
        /// <summary>Open order.</summary>
        New = 1,
        /// <summary>Bill printed.</summary>
        Bill = 2,
        /// <summary>Paid and closed.</summary>
        Closed = 3,
        /// <summary>Alias of <see cref="Closed"/>.</summary>
        CLOSED = Closed,
        /// <summary>Deleted.</summary>
        Deleted = 4
    }

    /// <summary>Status of an order item.</summary>
    public enum OrderItemStatus
    {
        /// <summary>Added, not printed.</summary>
        Added = 0,
        /// <summary>Printed to the kitchen.</summary>
        Printed = 1
    }

    /// <summary>Status of a payment item.</summary>
    public enum PaymentItemStatus
    {
        /// <summary>Added, not processed.</summary>
        New = 0,
        /// <summary>Processed.</summary>
        Processed = 1
    }
}
