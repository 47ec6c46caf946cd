/*
 * Supplies the identifier of the terminal the code currently runs on.
 */
using System;

namespace Plugin.App.OrderSnapshotLivestate.Interfaces
{
    public interface ITerminalIdentityProvider
    {
        Guid GetCurrentTerminalId();
    }
}
