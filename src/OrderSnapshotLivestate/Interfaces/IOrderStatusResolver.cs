/*
 * Resolves a single status string from an order and a kitchen order considered together.
 */
using Plugin.App.OrderSnapshotLivestate.Models;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.OrderSnapshotLivestate.Interfaces
{
    public interface IOrderStatusResolver
    {
        string Resolve(IOrder order, IKitchenOrder kitchenOrder);
    }
}
