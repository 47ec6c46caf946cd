/*
 * Runs a caller-supplied asynchronous processor for one base order ID; the processor receives a
 * cancellation token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Plugin.App.OrderSnapshotLivestate.Interfaces
{
    public interface IOrderSnapshotProcessingCoordinator
    {
        Task RunAsync(Guid baseOrderId, Func<CancellationToken, Task> processor, CancellationToken cancellationToken);
    }
}
