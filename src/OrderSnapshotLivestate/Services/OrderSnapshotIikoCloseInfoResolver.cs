using System;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.OrderSnapshotLivestate.Services
{
    /// <summary>
    /// Данные о закрытии заказа iiko для снапшота (UTC).
    /// </summary>
    internal static class OrderSnapshotIikoCloseInfoResolver
    {
        /// <summary>
        /// A null order counts as not closed.
        /// </summary>
        public static bool IsClosed(IOrder order)
        {
            return order != null && order.Status == OrderStatus.Closed;
        }

        /// <summary>
        /// <see cref="IOrder.CloseTime"/> приводится к UTC для публикации в livestate-order.
        /// </summary>
        public static DateTime? ResolveClosedAtUtc(IOrder order)
        {
            var close = order?.CloseTime;
            if (!close.HasValue)
            {
                return null;
            }

            var value = close.Value;
            // Unspecified kind is treated as local time, so the machine's time zone decides the
            // UTC value.
            return value.Kind switch
            {
                DateTimeKind.Utc => value,
                DateTimeKind.Local => value.ToUniversalTime(),
                _ => DateTime.SpecifyKind(value, DateTimeKind.Local).ToUniversalTime(),
            };
        }
    }
}
