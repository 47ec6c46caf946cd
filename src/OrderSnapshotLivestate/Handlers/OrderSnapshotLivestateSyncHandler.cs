/*
 * On the main terminal only, this merges order and kitchen-order change notifications into one
 * trigger stream keyed by base order id. It waits until each order has been quiet for 200 ms, then
 * rebuilds that order's snapshot from the live model on a task-pool thread and publishes it. Each
 * rebuild goes through the processing coordinator, keyed by base order id. The whole pipeline is a
 * single subscription held in the composite disposable, which Dispose tears down. A failed rebuild
 * is logged and does not end the stream.
 */
namespace Plugin.App.OrderSnapshotLivestate.Handlers
{
    using System;
    using System.Diagnostics;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Reactive;
    using System.Reactive.Concurrency;
    using System.Reactive.Disposables;
    using System.Reactive.Linq;
    using Plugin.Sdk.Attributes;
    using Plugin.Sdk.Interfaces;
    using Plugin.App.OrderSnapshotLivestate.Interfaces;
    using Plugin.App.OrderSnapshotLivestate.Models;
    using Resto.Front.Api;
    using Resto.Front.Api.Attributes;
    using Serilog;

    /// <summary>
    /// События <see cref="INotificationService.OrderChanged"/> и <see cref="INotificationService.KitchenOrderChanged"/>
    /// проецируются в <see cref="OrderChangeTrigger"/>, дебаунсятся по <see cref="OrderChangeTrigger.BaseOrderId"/>,
    /// после чего снимок заказа собирается и публикуется через фоновый конвейер.
    /// </summary>
    [Precreation]
    public sealed class OrderSnapshotLivestateSyncHandler : IEventsHandler, IDisposable
    {
        /// <summary>
        /// Serves both as each order's throttle window and as the lifetime of its group. For
        /// example, edits at 0, 150 and 300 ms to one order give a single rebuild at about 500 ms.
        /// </summary>
        private const int DebounceMilliseconds = 200;

        private readonly ILogger _logger;
        private readonly IOrderSnapshotBuilder _snapshotBuilder;
        private readonly IOrderSnapshotPublisher _snapshotPublisher;
        private readonly IOrderSnapshotProcessingCoordinator _processingCoordinator;
        /// <summary>
        /// Holds the one pipeline subscription. It stays empty when the guard refuses subscription.
        /// </summary>
        private readonly CompositeDisposable _disposables = new CompositeDisposable();

        public OrderSnapshotLivestateSyncHandler(
            ILogger logger,
            INotificationService notificationService,
            IMainTerminalGuard mainTerminalGuard,
            IOrderSnapshotBuilder snapshotBuilder,
            IOrderSnapshotPublisher snapshotPublisher,
            IOrderSnapshotProcessingCoordinator processingCoordinator)
        {
            _logger = logger;
            _snapshotBuilder = snapshotBuilder;
            _snapshotPublisher = snapshotPublisher;
            _processingCoordinator = processingCoordinator;

            // Подписка разрешена только на главной кассе.
            if (!mainTerminalGuard.ShouldSubscribe())
            {
                // Returning here leaves no subscription, so no event ever reaches ProcessAsync and
                // Dispose has nothing to release.
                return;
            }

            _logger.Information(
                "OrderSnapshot: подписка на OrderChanged и KitchenOrderChanged активна (debounce={DebounceMs}мс)",
                DebounceMilliseconds);

            // OrderChanged и KitchenOrderChanged схлопываются в общий поток триггеров по BaseOrderId.
            var orderTriggers = notificationService.OrderChanged
                .Where(args => args.Entity != null)
                .Select(args => OrderChangeTrigger.FromOrder(args.Entity))
                .Do(LogRawEvent);

            // Kitchen orders with an empty BaseOrderId are dropped because they cannot be keyed to
            // a base order. Because of the SelectMany over FromAsync further down, rebuilds for
            // different orders can run at the same time.
            var kitchenOrderTriggers = notificationService.KitchenOrderChanged
                .Where(args => args.Entity != null && args.Entity.BaseOrderId != Guid.Empty)
                .Select(args => OrderChangeTrigger.FromKitchenOrder(args.Entity))
                .Do(LogRawEvent);

            // Grouping before Throttle keeps each order's window separate; a single Throttle over
            // the merged stream would let edits to one order cancel another order's pending
            // rebuild. A group is completed after its own quiet window, so groups of orders no
            // longer changing are not kept.
            _disposables.Add(orderTriggers
                .Merge(kitchenOrderTriggers)
                .GroupByUntil(trigger => trigger.BaseOrderId,
                    group => group.Throttle(TimeSpan.FromMilliseconds(DebounceMilliseconds)))
                .SelectMany(group => group
                    .Do(_ => LogDebounceScheduled(group.Key))
                    .Throttle(TimeSpan.FromMilliseconds(DebounceMilliseconds))
                    .Do(LogDebounceCompleted))
                .ObserveOn(TaskPoolScheduler.Default)
                .SelectMany(trigger => Observable.FromAsync(ct => ProcessAsync(trigger, ct)))
                .Subscribe(
                    _ => { },
                    ex => _logger.Error(ex, "OrderSnapshot: ошибка в OrderSnapshotLivestateSyncHandler")));
        }

        public void Dispose()
        {
            // Disposing the subscription drops any pending throttle windows, so their rebuilds
            // never start. It also cancels the token that FromAsync handed to a rebuild still in
            // flight.
            _disposables.Dispose();
        }

        private void LogRawEvent(OrderChangeTrigger trigger)
        {
            _logger.Debug(
                "OrderSnapshot: raw-событие {Source}, BaseOrderId={BaseOrderId}",
                trigger.Source,
                trigger.BaseOrderId);
        }

        private void LogDebounceScheduled(Guid baseOrderId)
        {
            _logger.Debug(
                "OrderSnapshot: заказ {BaseOrderId} поставлен в окно стабилизации {DebounceMs}мс",
                baseOrderId,
                DebounceMilliseconds);
        }

        private void LogDebounceCompleted(OrderChangeTrigger trigger)
        {
            _logger.Debug(
                "OrderSnapshot: окно стабилизации {DebounceMs}мс завершено для BaseOrderId={BaseOrderId}, последний источник={Source}",
                DebounceMilliseconds,
                trigger.BaseOrderId,
                trigger.Source);
        }

        /// <summary>
        /// The token comes from Observable.FromAsync and is passed to the coordinator, which
        /// supplies the token that ProcessOrderAsync actually sees.
        /// </summary>
        private Task ProcessAsync(OrderChangeTrigger trigger, CancellationToken cancellationToken)
        {
            return _processingCoordinator.RunAsync(
                trigger.BaseOrderId,
                ct => ProcessOrderAsync(trigger, ct),
                cancellationToken);
        }

        private async Task ProcessOrderAsync(OrderChangeTrigger trigger, CancellationToken cancellationToken)
        {
            // Times both the build and the publish, so the logged duration includes the
            // publisher's await.
            var stopwatch = Stopwatch.StartNew();

            _logger.Debug(
                "OrderSnapshot: старт фоновой сборки BaseOrderId={BaseOrderId}, источник={Source}",
                trigger.BaseOrderId,
                trigger.Source);

            try
            {
                // Строим из живой модели на момент дебаунса, а не из args.Entity.
                var snapshot = _snapshotBuilder.Build(trigger.BaseOrderId);
                // A null means the builder found no order for this id at rebuild time, for example
                // after it was removed during the window. Nothing is published in that case.
                if (snapshot == null)
                {
                    _logger.Debug(
                        "OrderSnapshot: обработка пропущена — заказ {BaseOrderId} недоступен после перечитывания",
                        trigger.BaseOrderId);
                    return;
                }

                // ConfigureAwait(false) keeps the continuation off any captured context, because
                // the pipeline already runs on the task pool.
                await _snapshotPublisher.PublishAsync(snapshot, cancellationToken).ConfigureAwait(false);

                _logger.Debug(
                    "OrderSnapshot: фоновая обработка завершена за {ElapsedMs}мс, BaseOrderId={BaseOrderId}, OrderId={OrderId}, Status={Status}",
                    stopwatch.ElapsedMilliseconds,
                    trigger.BaseOrderId,
                    snapshot.OrderId,
                    snapshot.Status);
            }
            catch (OperationCanceledException)
            {
                // Rethrown so that cancellation is not logged as a failure by the general catch
                // below.
                throw;
            }
            catch (Exception ex)
            {
                // The exception is not rethrown, so the task completes normally and the
                // subscription keeps serving later triggers.
                _logger.Error(
                    ex,
                    "OrderSnapshot: ошибка фоновой обработки BaseOrderId={BaseOrderId} за {ElapsedMs}мс",
                    trigger.BaseOrderId,
                    stopwatch.ElapsedMilliseconds);
            }
        }
    }
}
