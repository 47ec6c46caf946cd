/*
 * Maps one order to a snapshot of its pickup cells.
 */
using Plugin.App.OrderSnapshotLivestate.Models;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.OrderSnapshotLivestate.Interfaces
{
    public interface IPickupCellsMapper
    {
        PickupCellsSnapshot Map(IOrder order);
    }
}
