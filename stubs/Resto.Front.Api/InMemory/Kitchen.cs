// Stand-in for iikoFront's kitchen: immutable kitchen-order snapshots and the status offers of a section.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Organization.Sections;

namespace Resto.Front.Api.InMemory
{
    /// <summary>
    /// A kitchen order snapshot: one cooking item per root item of the base order.
    /// </summary>
    public sealed class KitchenOrder : IKitchenOrder
    {
        internal KitchenOrder() { }

        /// <inheritdoc />
        public Guid Id { get; internal set; }
        /// <inheritdoc />
        public Guid BaseOrderId { get; internal set; }
        /// <summary>Revision of this snapshot; every kitchen-order write raises it by one.</summary>
        public long Revision { get; internal set; }
        /// <inheritdoc />
        public IReadOnlyList<IKitchenOrderCookingItem> Items { get; internal set; }
        /// <summary>External data of the kitchen order by key.</summary>
        public IReadOnlyDictionary<string, ExternalDataEntry> ExternalData { get; internal set; } = ExternalDataEntry.Empty;

        internal KitchenOrder Copy() => (KitchenOrder)MemberwiseClone();
    }

    internal sealed class KitchenOrderItem : IKitchenOrderCookingItem
    {
        public Guid Id { get; set; }
        public Guid BaseOrderItemId { get; set; }
        public bool Deleted => false;
        public KitchenOrderItemProcessingStatus ProcessingStatus { get; set; }
        public IRestaurantSection Kitchen { get; set; }
        public DateTime? PrintTime { get; set; }
        public DateTime? EstimatedCookingBeginTime => null;
        public DateTime? Processing1BeginTime { get; set; }
        public DateTime? Processing2BeginTime { get; set; }
        public DateTime? Processing3BeginTime { get; set; }
        public DateTime? Processing4BeginTime { get; set; }
        public DateTime? ProcessingCompleteTime { get; set; }
        public DateTime? ServeTime { get; set; }
        public TimeSpan? CookingTime => ProcessingCompleteTime - (Processing1BeginTime ?? PrintTime);

        /// <summary>
        /// A copy in the new status: a stage sets its begin time once, reaching Processed (or
        /// beyond) first sets ProcessingCompleteTime, Served sets ServeTime and a step back clears it.
        /// </summary>
        public KitchenOrderItem WithStatus(KitchenOrderItemProcessingStatus status, DateTime now)
        {
            var copy = (KitchenOrderItem)MemberwiseClone();
            copy.ProcessingStatus = status;
            switch (status)
            {
                case KitchenOrderItemProcessingStatus.Processing1: copy.Processing1BeginTime ??= now; break;
                case KitchenOrderItemProcessingStatus.Processing2: copy.Processing2BeginTime ??= now; break;
                case KitchenOrderItemProcessingStatus.Processing3: copy.Processing3BeginTime ??= now; break;
                case KitchenOrderItemProcessingStatus.Processing4: copy.Processing4BeginTime ??= now; break;
            }

            if (status >= KitchenOrderItemProcessingStatus.Processed)
                copy.ProcessingCompleteTime ??= now;
            copy.ServeTime = status == KitchenOrderItemProcessingStatus.Served ? ServeTime ?? now : null;
            return copy;
        }
    }

    internal sealed class KitchenStatusInfo : IKitchenOrderItemStatusInfo
    {
        public KitchenStatusInfo(KitchenOrderItemProcessingStatus status) => Status = status;

        public KitchenOrderItemProcessingStatus Status { get; }
    }
}
