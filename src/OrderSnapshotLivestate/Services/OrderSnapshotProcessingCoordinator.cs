using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Plugin.App.OrderSnapshotLivestate.Interfaces;
using Serilog;

namespace Plugin.App.OrderSnapshotLivestate.Services
{
    /// <summary>
    /// Координирует публикацию снапшотов по заказу: защита от параллельных задач и повторная публикация после фоновой сборки.
    /// </summary>
    public sealed class OrderSnapshotProcessingCoordinator : IOrderSnapshotProcessingCoordinator
    {
        private readonly ILogger _logger;
        private readonly ConcurrentDictionary<Guid, OrderProcessingGate> _gates;

        public OrderSnapshotProcessingCoordinator(ILogger logger)
        {
            _logger = logger;
            _gates = new ConcurrentDictionary<Guid, OrderProcessingGate>();
        }

        /// <summary>
        /// At most one processor runs per order id. A call arriving while one runs only sets a
        /// republish flag and returns at once; the running loop then repeats, so several such calls
        /// collapse into one extra pass.
        /// </summary>
        public async Task RunAsync(
            Guid baseOrderId,
            Func<CancellationToken, Task> processor,
            CancellationToken cancellationToken)
        {
            var gate = _gates.GetOrAdd(baseOrderId, _ => new OrderProcessingGate());

            if (!gate.TryBegin())
            {
                gate.RequestRepublish();

                // The runner may have released the gate before it could see the request; then this
                // caller runs itself, on a new gate if the old one was marked removed meanwhile.
                if (!gate.IsActive)
                {
                    if (gate.IsRemoved)
                    {
                        RemoveGate(baseOrderId, gate);
                    }

                    await RunAsync(baseOrderId, processor, cancellationToken).ConfigureAwait(false);
                    return;
                }

                _logger.Debug(
                    "OrderSnapshot: заказ {BaseOrderId} уже в фоновой обработке, запланирована повторная публикация после завершения текущего цикла",
                    baseOrderId);
                return;
            }

            var released = false;
            try
            {
                var runAgain = false;
                do
                {
                    if (runAgain)
                    {
                        _logger.Information(
                            "OrderSnapshot: повторная публикация после новых событий во время фоновой обработки, BaseOrderId={BaseOrderId}",
                            baseOrderId);
                    }

                    // Cleared before the processor runs so a request arriving during this pass
                    // triggers one more pass rather than being lost.
                    gate.ClearRepublishRequest();
                    await processor(cancellationToken).ConfigureAwait(false);
                    runAgain = gate.HasRepublishRequest();
                    if (!runAgain)
                    {
                        // A request made after the check above but before the release is not
                        // lost: the gate is taken back for one more pass.
                        gate.End();
                        runAgain = gate.IsRepublishRequested && gate.TryBegin();
                        released = !runAgain;
                    }
                }
                while (runAgain);
            }
            finally
            {
                if (!released)
                {
                    gate.End();
                }

                // An idle gate is marked removed before it leaves the dictionary, so no caller can
                // begin on it afterwards.
                if (gate.TryMarkRemoved())
                {
                    RemoveGate(baseOrderId, gate);
                }
            }
        }

        /// <summary>
        /// Removes the entry only while it still holds this gate, never a newer one of the order.
        /// </summary>
        private void RemoveGate(Guid baseOrderId, OrderProcessingGate gate)
        {
            ((ICollection<KeyValuePair<Guid, OrderProcessingGate>>)_gates)
                .Remove(new KeyValuePair<Guid, OrderProcessingGate>(baseOrderId, gate));
        }

        private sealed class OrderProcessingGate
        {
            // 0 idle, 1 processing, 2 removed from the dictionary.
            private int _isProcessing;
            private int _republishRequested;

            public bool IsActive => Volatile.Read(ref _isProcessing) == 1;

            public bool IsRemoved => Volatile.Read(ref _isProcessing) == 2;

            public bool IsRepublishRequested => Volatile.Read(ref _republishRequested) == 1;

            public bool TryMarkRemoved()
            {
                return Interlocked.CompareExchange(ref _isProcessing, 2, 0) == 0;
            }

            public bool TryBegin()
            {
                return Interlocked.CompareExchange(ref _isProcessing, 1, 0) == 0;
            }

            public void RequestRepublish()
            {
                Interlocked.Exchange(ref _republishRequested, 1);
            }

            public void ClearRepublishRequest()
            {
                Interlocked.Exchange(ref _republishRequested, 0);
            }

            public bool HasRepublishRequest()
            {
                // Reads and resets in one step, so each request causes at most one extra pass.
                return Interlocked.CompareExchange(ref _republishRequested, 0, 1) == 1;
            }

            public void End()
            {
                Interlocked.Exchange(ref _isProcessing, 0);
            }
        }
    }
}
