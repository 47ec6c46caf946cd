/*
 * Maps one order to a snapshot of its loyalty context.
 */
using Plugin.App.OrderSnapshotLivestate.Models;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.OrderSnapshotLivestate.Interfaces
{
    public interface ILoyaltyContextMapper
    {
        LoyaltyContextSnapshot Map(IOrder order);
    }
}
