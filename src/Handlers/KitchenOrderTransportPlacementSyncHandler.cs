/*
 * Sends a kitchen order's local placement cells to the transport API once per base order. Kitchen
 * order changes are grouped by base order id, throttled to the last event in each 500 ms burst,
 * and handled on the task pool. The base order must be in group A, every non-deleted kitchen item
 * must be Processed, and the local placement data must hold at least one cell. The base order id
 * is then recorded in a lock-guarded set, and a fire-and-forget async write goes out keyed by the
 * delivery id. The id is recorded before the write and never removed, so a failed or skipped write
 * is not attempted again by this handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.App.Models.Placement;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Plugin.App.Extensions;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Serilog;

namespace Plugin.App.Handlers
{
    /// <summary>
    /// Автоматическая запись данных размещения в транспортный API
    /// при изменении статуса кухонного заказа.
    /// Когда все блюда заказа готовы, плагин автоматически отправляет данные размещения в km-app.
    /// </summary>
    [Precreation]
    public class KitchenOrderTransportPlacementSyncHandler : IEventsHandler, IDisposable
    {
        private readonly ILogger _logger;
        private readonly IOperationService _operationService;
        private readonly INotificationService _notificationService;
        private readonly IPlacementExternalDataService _placementExternalDataService;
        private readonly ITransportApiService _transportApiService;
        private readonly RemoteConfigurationService<OrderPickupConfig> _configService;
        private readonly CompositeDisposable _disposables = new CompositeDisposable();
        /// <summary>
        /// Base order ids for which a write has been started; entries are only added, never
        /// removed, for the handler's lifetime.
        /// </summary>
        private readonly HashSet<Guid> _transportSyncRequestedOrders = new HashSet<Guid>();
        /// <summary>
        /// Guards the set, since handler calls for different base orders run concurrently on the
        /// task pool.
        /// </summary>
        private readonly object _syncLock = new object();

        public KitchenOrderTransportPlacementSyncHandler(
            ILogger logger,
            IOperationService operationService,
            INotificationService notificationService,
            IPlacementExternalDataService placementExternalDataService,
            ITransportApiService transportApiService,
            RemoteConfigurationService<OrderPickupConfig> configService)
        {
            _logger = logger;
            _operationService = operationService;
            _notificationService = notificationService;
            _placementExternalDataService = placementExternalDataService;
            _transportApiService = transportApiService;
            _configService = configService;

            // Same pipeline shape as the served-close handler, but with a 500 ms throttle.
            _disposables.Add(_notificationService.KitchenOrderChanged
                .Where(args => args.Entity != null && args.Entity.BaseOrderId != Guid.Empty)
                .GroupBy(args => args.Entity.BaseOrderId)
                .SelectMany(orderStream => orderStream.Throttle(TimeSpan.FromMilliseconds(500)))
                .ObserveOn(TaskPoolScheduler.Default)
                .Subscribe(OnKitchenOrderChanged));
        }

        private void OnKitchenOrderChanged(EntityChangedEventArgs<IKitchenOrder> args)
        {
            // Kept outside the try because the catch logs args.Entity.Id.
            if (args.Entity == null)
                return;

            try
            {
                // The base order is re-read by id rather than taken from the event, so the checks
                // see its current state.
                var baseOrder = _operationService.GetOrderById(args.Entity.BaseOrderId);
                if (baseOrder == null)
                {
                    _logger.Debug("TransportSync: базовый заказ {BaseOrderId} не найден", args.Entity.BaseOrderId);
                    return;
                }

                var config = _configService.Get();
                if (config == null)
                {
                    _logger.Debug("TransportSync: конфигурация отсутствует, заказ {OrderNumber}", baseOrder.Number);
                    return;
                }

                // Only group A orders are synced; group B and hall orders are ignored.
                var matchesGroupA = baseOrder.MatchesGroupA(config);
                if (!matchesGroupA)
                    return;

                // Проверяем, что все позиции заказа в статусе "объединены" (Processed)
                var isFullyProcessed = IsOrderFullyProcessed(args.Entity);
                // Returns without recording the order, so a later change event can try again.
                if (!isFullyProcessed)
                {
                    _logger.Debug("TransportSync: заказ {OrderNumber} не готов к отправке, не все позиции в статусе Processed", baseOrder.Number);
                    return;
                }

                // Local placement is authoritative before writing to transport API
                var placementData = _placementExternalDataService.ReadPlacementData(baseOrder);
                // A null result, null cells or an empty cell list all skip without recording the
                // order, leaving room for a later event to send.
                if (placementData?.Cells == null || placementData.Cells.Count == 0)
                {
                    _logger.Debug("TransportSync: заказ {OrderNumber} не готов к отправке, локальная external data с ячейками отсутствует", baseOrder.Number);
                    return;
                }

                // Check and insert happen under one lock, so two events racing for the same order
                // let only one proceed.
                if (!TryMarkTransportSyncRequested(baseOrder.Id))
                {
                    _logger.Debug("TransportSync: заказ {OrderNumber} уже был отправлен в транспортный API ранее, повторный вызов пропущен", baseOrder.Number);
                    return;
                }

                // Not awaited: the async void method returns at its first await and this handler
                // finishes immediately. ToList hands the send its own list, so later changes to
                // the placement collection do not reach it.
                SendPlacementToTransportAsync(baseOrder, placementData.Cells.ToList());
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "TransportSync: ошибка при обработке KitchenOrderChanged для кухонного заказа {KitchenOrderId}", args.Entity.Id);
            }
        }

        /// <summary>
        /// Returns true only the first time a given base order id is seen.
        /// </summary>
        private bool TryMarkTransportSyncRequested(Guid baseOrderId)
        {
            lock (_syncLock)
            {
                if (_transportSyncRequestedOrders.Contains(baseOrderId))
                {
                    return false;
                }

                _transportSyncRequestedOrders.Add(baseOrderId);
                return true;
            }
        }

        /// <summary>
        /// Проверяет, что все позиции кухонного заказа находятся в статусе "объединены" (Processed).
        /// Согласно User Story: локальные external data на кухонном заказе не должны считаться готовыми
        /// до тех пор, пока все позиции не будут объединены.
        /// </summary>
        /// <param name="kitchenOrder">Кухонный заказ</param>
        /// <returns>true, если все позиции в статусе Processed, иначе false</returns>
        private static bool IsOrderFullyProcessed(IKitchenOrder kitchenOrder)
        {
            // Same rule as the served check in the other handler, but the target status here is
            // Processed rather than Terminated.
            if (kitchenOrder?.Items == null)
                return false;

            var activeItems = kitchenOrder.Items
                .Where(item => !item.Deleted)
                .ToList();

            // Guards against All returning true when every item is deleted.
            if (activeItems.Count == 0)
                return false;

            return activeItems.All(item => 
                item.ProcessingStatus == KitchenOrderItemProcessingStatus.Processed);
        }

        private async void SendPlacementToTransportAsync(IOrder baseOrder, List<PlacementCell> placementCells)
        {
            try
            {
                if (!(baseOrder is IDeliveryOrder deliveryOrder))
                {
                    _logger.Warning("TransportSync: заказ {OrderNumber} не является IDeliveryOrder, запись в транспортный API пропущена", baseOrder.Number);
                    return;
                }

                Guid? deliveryId = deliveryOrder.DeliveryId;
                // A missing or empty delivery id skips the write, but the order stays recorded, so
                // it is not sent later.
                if (!deliveryId.HasValue || deliveryId.Value == Guid.Empty)
                {
                    _logger.Warning("TransportSync: DeliveryId не установлен для заказа {OrderNumber}, запись в транспортный API пропущена", baseOrder.Number);
                    return;
                }

                // The default Guid format gives 32 lowercase hex digits in hyphenated groups, used
                // as the order's external id.
                string orderExternalId = deliveryId.Value.ToString();
                var success = await _transportApiService.WritePlacementDataAsync(orderExternalId, placementCells);

                // A false result is only logged as a warning; nothing retries it.
                if (success)
                {
                    _logger.Information(
                        "TransportSync: данные размещения успешно записаны в транспортный API для заказа {OrderNumber} (DeliveryId: {DeliveryId})",
                        baseOrder.Number, orderExternalId);
                }
                else
                {
                    _logger.Warning(
                        "TransportSync: не удалось записать данные размещения в транспортный API для заказа {OrderNumber} (DeliveryId: {DeliveryId})",
                        baseOrder.Number, orderExternalId);
                }
            }
            catch (Exception ex)
            {
                // The caller cannot observe exceptions from an async void method, so this catch is
                // the only place a failed write is reported.
                _logger.Error(ex, "TransportSync: ошибка записи данных размещения в транспортный API для заказа {OrderNumber}", baseOrder.Number);
            }
        }

        public void Dispose()
        {
            // Disposing the container unsubscribes; the set of recorded ids is left as it is.
            _disposables?.Dispose();
        }
    }
}
