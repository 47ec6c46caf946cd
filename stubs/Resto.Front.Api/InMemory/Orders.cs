// Stand-in for iikoFront's order store: immutable order snapshots of the in-memory host.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api.InMemory
{
    /// <summary>
    /// An order snapshot. A write stores a changed copy with a higher <see cref="Revision"/>; an
    /// instance once read never changes.
    /// </summary>
    public class Order : IOrder
    {
        internal Order() { }

        /// <inheritdoc />
        public Guid Id { get; internal set; }
        /// <summary>Revision of this snapshot; every order write raises it by one.</summary>
        public long Revision { get; internal set; }
        /// <inheritdoc />
        public int Number { get; internal set; }
        /// <inheritdoc />
        public OrderStatus Status { get; internal set; }
        /// <inheritdoc />
        public DateTime? CloseTime { get; internal set; }
        /// <inheritdoc />
        public string Comment { get; internal set; }
        /// <inheritdoc />
        public IOrderType OrderType { get; internal set; }
        /// <inheritdoc />
        public decimal ResultSum { get; internal set; }
        /// <inheritdoc />
        public IReadOnlyList<IOrderRootItem> Items { get; internal set; } = new IOrderRootItem[0];
        /// <inheritdoc />
        public IReadOnlyList<IPaymentItem> Payments { get; internal set; } = new IPaymentItem[0];
        /// <inheritdoc />
        public IReadOnlyList<IDiscountItem> AppliedDiscounts { get; internal set; } = new IDiscountItem[0];
        /// <inheritdoc />
        public IIikoCard51OrderInfo IikoCard51Info => null;
        /// <summary>External data of the order by key.</summary>
        public IReadOnlyDictionary<string, ExternalDataEntry> ExternalData { get; internal set; } = ExternalDataEntry.Empty;

        internal Order Copy() => (Order)MemberwiseClone();
    }

    /// <summary>A delivery order snapshot.</summary>
    public sealed class DeliveryOrder : Order, IDeliveryOrder
    {
        internal DeliveryOrder() { }

        /// <inheritdoc />
        public bool HasProblem { get; internal set; }
        /// <summary>The problem comment set by an edit session.</summary>
        public string ProblemComment { get; internal set; }
        /// <inheritdoc />
        public string OriginName { get; internal set; }
        /// <inheritdoc />
        public Guid? DeliveryId { get; internal set; }
        /// <inheritdoc />
        public DateTime? ExpectedDeliverTime { get; internal set; }
    }

    /// <summary>A value of order or kitchen-order external data.</summary>
    public sealed class ExternalDataEntry
    {
        internal static readonly IReadOnlyDictionary<string, ExternalDataEntry> Empty =
            new ReadOnlyDictionary<string, ExternalDataEntry>(new Dictionary<string, ExternalDataEntry>());

        internal ExternalDataEntry(string value, bool isPublic)
        {
            Value = value;
            IsPublic = isPublic;
        }

        /// <summary>The stored value.</summary>
        public string Value { get; }
        /// <summary>The value is visible to other terminals and the kitchen.</summary>
        public bool IsPublic { get; }

        internal static IReadOnlyDictionary<string, ExternalDataEntry> With(
            IReadOnlyDictionary<string, ExternalDataEntry> data, string key, string value, bool isPublic)
        {
            var copy = data.ToDictionary(p => p.Key, p => p.Value);
            copy[key] = new ExternalDataEntry(value, isPublic);
            return new ReadOnlyDictionary<string, ExternalDataEntry>(copy);
        }
    }
}
