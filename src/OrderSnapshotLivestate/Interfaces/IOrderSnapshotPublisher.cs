/*
 * Publishes an order snapshot asynchronously, taking a cancellation token and returning a task to
 * await.
 */
using System.Threading;
using System.Threading.Tasks;
using Plugin.App.OrderSnapshotLivestate.Models;

namespace Plugin.App.OrderSnapshotLivestate.Interfaces
{
    public interface IOrderSnapshotPublisher
    {
        Task PublishAsync(OrderSnapshot snapshot, CancellationToken cancellationToken);
    }
}
