/*
 * Builds an order snapshot from only the base order's identifier.
 */
using System;
using Plugin.App.OrderSnapshotLivestate.Models;

namespace Plugin.App.OrderSnapshotLivestate.Interfaces
{
    public interface IOrderSnapshotBuilder
    {
        OrderSnapshot Build(Guid baseOrderId);
    }
}
