/*
 * Keeps a free-cells occupancy cache in step with order and kitchen-order changes. On construction
 * it tries a full warm-up sync, then subscribes to order and kitchen-order notifications. Each
 * stream drops events without an entity, groups the rest by order id and throttles each group, so
 * only the last change in a quiet window per order triggers a refresh. Order events refresh from
 * the order alone. Kitchen-order events run on the task pool, look up their base order and refresh
 * from both.
 */
using System;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using JetBrains.Annotations;
using Plugin.App.Interfaces;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Exceptions;
using Serilog;

namespace Plugin.App.Handlers
{
    /// <summary>
    /// Синхронизирует срез WorkingHot/BoxedHot в <see cref="Plugin.App.Caches.FreeCellsOccupancyCache"/> по событиям
    /// заказа и кухонного заказа (с троттлингом).
    /// </summary>
    [PublicAPI]
    [Precreation]
    public sealed class FreeCellsOccupancyCacheHandler : IEventsHandler, IDisposable
    {
        private readonly ILogger _logger;
        private readonly IFreeCellsService _freeCellsService;
        private readonly IOperationService _operationService;
        /// <summary>
        /// Holds both subscriptions so that Dispose ends them together.
        /// </summary>
        private readonly CompositeDisposable _disposables = new CompositeDisposable();

        /// <summary>
        /// Конструктор с DI
        /// </summary>
        public FreeCellsOccupancyCacheHandler(
            ILogger logger,
            IFreeCellsService freeCellsService,
            IOperationService operationService,
            INotificationService notificationService)
        {
            _logger = logger;
            _freeCellsService = freeCellsService;
            _operationService = operationService;

            try
            {
                // A failed warm-up is only logged, so the handler still subscribes and the cache
                // can fill from later events.
                _freeCellsService.WarmOccupancyCacheFullSync();
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Не удалось выполнить начальный прогрев кэша занятости ячеек");
            }

            // Throttling per order id means changes to order A at 0, 200 and 400 ms give one
            // refresh about 500 ms after the last change, carrying the 400 ms event. Order B's
            // events are throttled separately and do not delay A's refresh.
            _disposables.Add(
                notificationService.OrderChanged
                    .Where(static args => args.Entity != null)
                    .GroupBy(static args => args.Entity.Id)
                    .SelectMany(static orderStream => orderStream.Throttle(TimeSpan.FromMilliseconds(500)))
                    .Subscribe(OnOrderChanged, ex => _logger.Error(ex, "Ошибка в подписке OrderChanged для кэша занятости ячеек")));

            // Kitchen orders with an empty BaseOrderId are dropped because no base order could be
            // looked up. The window here is 175 ms per base order.
            _disposables.Add(
                notificationService.KitchenOrderChanged
                    .Where(static args => args.Entity != null && args.Entity.BaseOrderId != Guid.Empty)
                    .GroupBy(static args => args.Entity.BaseOrderId)
                    .SelectMany(static orderStream => orderStream.Throttle(TimeSpan.FromMilliseconds(175)))
                    .ObserveOn(TaskPoolScheduler.Default)
                    .Subscribe(
                        OnKitchenOrderChanged,
                        ex => _logger.Error(ex, "Ошибка в подписке KitchenOrderChanged для кэша занятости ячеек")));
        }

        /// <inheritdoc />
        public void Dispose()
        {
            _disposables.Dispose();
        }

        private void OnOrderChanged(EntityChangedEventArgs<IOrder> args)
        {
            // Failures are logged here so a problem with one order does not escape into the Rx
            // pipeline.
            try
            {
                var order = args.Entity;
                if (order == null)
                {
                    return;
                }

                _freeCellsService.RefreshOccupancySnapshotForBaseOrder(order);
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Ошибка обработки OrderChanged для кэша занятости ячеек");
            }
        }

        private void OnKitchenOrderChanged(EntityChangedEventArgs<IKitchenOrder> args)
        {
            try
            {
                var ko = args.Entity;
                if (ko == null)
                {
                    return;
                }

                IOrder baseOrder;
                // A base order that no longer exists, or a null result, makes the event a silent
                // no-op.
                try
                {
                    baseOrder = _operationService.GetOrderById(ko.BaseOrderId);
                }
                catch (EntityNotFoundException)
                {
                    return;
                }

                if (baseOrder == null)
                {
                    return;
                }

                _freeCellsService.RefreshOccupancySnapshotForKitchenOrder(ko, baseOrder);
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Ошибка обработки KitchenOrderChanged для кэша занятости ячеек");
            }
        }
    }
}
