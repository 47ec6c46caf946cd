/*
 * Turns an order event or a kitchen order event into one trigger holding the base order id and the
 * name of the source interface, so both map to the same order.
 */
using System;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.OrderSnapshotLivestate.Models
{
    /// <summary>
    /// Триггер обработки ИС и связанный с ним базовый идентификатор заказа (Id заказа в iiko).
    /// </summary>
    public sealed class OrderChangeTrigger
    {
        public Guid BaseOrderId { get; private set; }

        public string Source { get; private set; }

        public static OrderChangeTrigger FromOrder(IOrder order)
        {
            return new OrderChangeTrigger
            {
                BaseOrderId = order.Id,
                Source = nameof(IOrder),
            };
        }

        public static OrderChangeTrigger FromKitchenOrder(IKitchenOrder kitchenOrder)
        {
            // Uses BaseOrderId, not the kitchen order's own id, so it matches the trigger built
            // from the parent order.
            return new OrderChangeTrigger
            {
                BaseOrderId = kitchenOrder.BaseOrderId,
                Source = nameof(IKitchenOrder),
            };
        }
    }
}
