/*
 * Decides whether an order still holds pickup cells. Delivery orders marked as having a problem
 * never do, nor do orders with no kitchen order or no item list. Otherwise the order holds its
 * cells while any item that is not deleted is still not Served.
 */
using System.Linq;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Helpers;

public static class OrderOccupancyHelper
{
    public static bool IsOrderOccupyingCells(IKitchenOrder kitchenOrder, IOrder baseOrder)
    {
        // Проблемные заказы не помечаются занятыми.
        if (baseOrder is IDeliveryOrder { HasProblem: true })
            return false;
            
        if (kitchenOrder?.Items == null)
            return false;
            
        // Deleted items are ignored, so an order with one Served item and one deleted item still
        // in cooking returns false.
        return kitchenOrder.Items.Where(item => !item.Deleted)
            .ToList().Any(item =>
                item.ProcessingStatus != KitchenOrderItemProcessingStatus.Served);
    }
}
