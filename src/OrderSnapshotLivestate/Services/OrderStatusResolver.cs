using System.Linq;
using Plugin.App.OrderSnapshotLivestate.Interfaces;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.OrderSnapshotLivestate.Services
{
    /// <summary>
    /// Маппинг статусов iiko: кухонный заказ + заказ → статус поля "iiko".
    /// </summary>
    public sealed class OrderStatusResolver : IOrderStatusResolver
    {
        /// <summary>
        /// Returns null only for a null order; statuses run sent, ready_for_cooking,
        /// cooking_started, cooking_completed.
        /// </summary>
        public string Resolve(IOrder order, IKitchenOrder kitchenOrder)
        {
            if (order == null)
            {
                return null;
            }

            // Удалённые строки кухонного заказа не влияют на ожидание статуса.
            var activeCookingItems = kitchenOrder?.Items?
                .Where(item => !item.Deleted)
                .ToList();

            if (activeCookingItems == null || activeCookingItems.Count == 0)
            {
                // Пока нет строк кухни, отличаем отправленный в iiko заказ от просто созданного.
                return kitchenOrder != null ? "ready_for_cooking" : "sent";
            }

            // Relies on the numeric order of KitchenOrderItemProcessingStatus: every active item
            // at Processed or later counts as completed, checked before the started test because
            // it also matches that one.
            if (activeCookingItems.All(item => (int)item.ProcessingStatus >= (int)KitchenOrderItemProcessingStatus.Processed))
            {
                return "cooking_completed";
            }

            // A single item at Processing1 or later is enough to mark cooking as started.
            if (activeCookingItems.Any(item => (int)item.ProcessingStatus >= (int)KitchenOrderItemProcessingStatus.Processing1))
            {
                return "cooking_started";
            }

            return "ready_for_cooking";
        }
    }
}
