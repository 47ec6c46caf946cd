// Stand-in for the iikoFront plug-in API: kitchen orders, their items and processing statuses.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Organization.Sections;

namespace Resto.Front.Api.Data.Kitchen
{
    /// <summary>
    /// Processing status of a kitchen item. Values are consecutive and ordered; the aliases name one
    /// value under the names of several API versions.
    /// </summary>
    public enum KitchenOrderItemProcessingStatus
    {
        /// <summary>Not started.</summary>
        Idle = 0,
        /// <summary>Cooking stage 1 (cooking started).</summary>
        Processing1 = 1,
        /// <summary>Cooking stage 2.</summary>
        Processing2 = 2,
        /// <summary>Cooking stage 3.</summary>
        Processing3 = 3,
        /// <summary>Cooking stage 4.</summary>
        Processing4 = 4,
        /// <summary>Cooked and assembled, ready to hand out.</summary>
        Processed = 5,
        /// <summary>Alias of <see cref="Processed"/>.</summary>
        ProcessingComplete = Processed,
        /// <summary>Alias of <see cref="Processed"/>.</summary>
        Ready = Processed,
        /// <summary>Handed out («Подано»).</summary>
        Served = 6,
        /// <summary>Alias of <see cref="Served"/>.</summary>
        Terminated = Served
    }

    /// <summary>A kitchen order of a base order.</summary>
    public interface IKitchenOrder : IEntity
    {
        /// <summary>Id of the base order.</summary>
        Guid BaseOrderId { get; }
        /// <summary>Cooking items.</summary>
        IReadOnlyList<IKitchenOrderCookingItem> Items { get; }
    }

    /// <summary>A cooking item of a kitchen order.</summary>
    public interface IKitchenOrderCookingItem
    {
        /// <summary>Id.</summary>
        Guid Id { get; }
        /// <summary>Id of the base order's root item.</summary>
        Guid BaseOrderItemId { get; }
        /// <summary>Deleted.</summary>
        bool Deleted { get; }
        /// <summary>Processing status.</summary>
        KitchenOrderItemProcessingStatus ProcessingStatus { get; }
        /// <summary>The kitchen section, or null.</summary>
        IRestaurantSection Kitchen { get; }
        /// <summary>When the item was printed to the kitchen.</summary>
        DateTime? PrintTime { get; }
        /// <summary>Estimated cooking start.</summary>
        DateTime? EstimatedCookingBeginTime { get; }
        /// <summary>Start of stage 1.</summary>
        DateTime? Processing1BeginTime { get; }
        /// <summary>Start of stage 2.</summary>
        DateTime? Processing2BeginTime { get; }
        /// <summary>Start of stage 3.</summary>
        DateTime? Processing3BeginTime { get; }
        /// <summary>Start of stage 4.</summary>
        DateTime? Processing4BeginTime { get; }
        /// <summary>When the item first reached Processed.</summary>
        DateTime? ProcessingCompleteTime { get; }
        /// <summary>When the item was served.</summary>
        DateTime? ServeTime { get; }
        /// <summary>Cooking duration.</summary>
        TimeSpan? CookingTime { get; }
    }

    /// <summary>A modifier item of a kitchen order.</summary>
    public interface IKitchenOrderModifierItem
    {
        /// <summary>Processing status.</summary>
        KitchenOrderItemProcessingStatus ProcessingStatus { get; }
    }

    /// <summary>A status a kitchen section offers.</summary>
    public interface IKitchenOrderItemStatusInfo
    {
        /// <summary>The status.</summary>
        KitchenOrderItemProcessingStatus Status { get; }
    }
}
