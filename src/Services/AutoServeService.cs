/*
 * Tracks kitchen orders whose items are all processed and, once a configured delay has passed
 * since processing finished, serves their base order automatically. RegisterForAutoServe adds an
 * entry to an in-memory map of kitchen order ID to processing time, and CancelAutoServe removes
 * it. CheckAndExecuteAutoServe, meant to be called repeatedly, merges that map with a scan of all
 * current kitchen orders and serves each order whose delay has elapsed through ExecuteAutoServe.
 * The scan also re-adds eligible orders that have no map entry, so the map can be rebuilt from
 * system state after it has been emptied. All map access happens under one lock, and both
 * registration and the scan accept only base orders matching group B or C of the configuration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.App.Extensions;
using Plugin.App.Helpers;
using Plugin.Sdk.Services;
using Serilog;

namespace Plugin.App.Services
{
    /// <summary>
    /// Сервис для автоматической подачи заказов
    /// </summary>
    public class AutoServeService : IAutoServeService
    {
        private readonly ILogger _logger;
        private readonly IOperationService _operationService;
        private readonly IPlacementExternalDataService _placementExternalDataService;
        private readonly IOrderServeService _orderServeService;
        /// <summary>
        /// Configuration is read through Get on every registration and every check, so changes to
        /// the delay or the groups take effect on the next call.
        /// </summary>
        private readonly RemoteConfigurationService<OrderPickupConfig> _configService;
        /// <summary>
        /// Shared between callers and only read or written while holding _lockObject; entries are
        /// added by registration and by the system scan, and removed only by CancelAutoServe.
        /// </summary>
        private readonly Dictionary<Guid, DateTime> _registeredOrders = new Dictionary<Guid, DateTime>(); // Ключ - IKitchenOrder.Id, значение - время перевода в Собран
        /// <summary>
        /// Monitor locks are re-entrant, so RegisterForAutoServe can call CancelAutoServe while
        /// already holding this lock.
        /// </summary>
        private readonly object _lockObject = new object();

        /// <summary>
        /// Конструктор сервиса автоподачи
        /// </summary>
        /// <param name="logger">Логгер</param>
        /// <param name="operationService">Сервис операций</param>
        /// <param name="placementExternalDataService">Сервис данных размещения</param>
        /// <param name="orderServeService">Сервис подачи заказов</param>
        /// <param name="configService">Сервис конфигурации</param>
        public AutoServeService(
            ILogger logger,
            IOperationService operationService,
            IPlacementExternalDataService placementExternalDataService,
            IOrderServeService orderServeService,
            RemoteConfigurationService<OrderPickupConfig> configService)
        {
            _logger = logger;
            _operationService = operationService;
            _placementExternalDataService = placementExternalDataService;
            _orderServeService = orderServeService;
            _configService = configService;
        }

        /// <summary>
        /// Зарегистрировать кухонный заказ для автоматической подачи
        /// </summary>
        /// <param name="kitchenOrder">Кухонный заказ</param>
        public void RegisterForAutoServe(Resto.Front.Api.Data.Kitchen.IKitchenOrder kitchenOrder)
        {
            // The work runs inside DebugHelper.MeasureExecution with the method name and order ID;
            // a null order returns at once without touching the map.
            DebugHelper.MeasureExecution(() =>
            {
                if (kitchenOrder == null)
                {
                    return;
                }

                // Проверяем, что заказ относится к группе B или C
                var baseOrder = _operationService.GetOrderById(kitchenOrder.BaseOrderId);
                // Without the base order the group cannot be checked, so the order is silently
                // skipped; the same happens when configuration is unavailable.
                if (baseOrder == null)
                {
                    return;
                }

                var config = _configService.Get();
                if (config == null)
                {
                    return;
                }

                var isGroupB = baseOrder.MatchesGroupB(config);
                var isGroupC = baseOrder.MatchesGroupC(config);

                // An order is accepted if it matches either group; matching both is treated the
                // same.
                if (!isGroupB && !isGroupC)
                {
                    return; // Заказ не относится к нужной группе
                }

                // Получаем свежие данные через TryGetKitchenOrderById.
                var freshKitchenOrder = _operationService.TryGetKitchenOrderById(kitchenOrder.Id);
                // The passed instance may carry stale item statuses, so all status checks below
                // use the freshly fetched one; only the Id is taken from the argument.
                if (freshKitchenOrder == null)
                {
                    _logger.Warning(
                        "Не удалось получить свежую версию кухонного заказа {KitchenOrderId} для регистрации автоподачи",
                        kitchenOrder.Id);
                    return;
                }

                // Registration needs every non-deleted item to be at least Processed; an order
                // with items still cooking is ignored and must be registered again later or found
                // by the system scan.
                if (!IsOrderProcessed(freshKitchenOrder))
                {
                    return;
                }

                // An order that is already fully served has any earlier registration removed
                // instead of being added.
                if (IsOrderServed(freshKitchenOrder))
                {
                    lock (_lockObject)
                    {
                        CancelAutoServe(kitchenOrder.Id);
                    }
                    return;
                }

                // The duplicate check and the insert happen under one lock, so two concurrent
                // registrations cannot both pass the check; the first stored processing time is
                // kept.
                lock (_lockObject)
                {
                    // Проверяем, не зарегистрирован ли уже этот заказ
                    if (_registeredOrders.ContainsKey(kitchenOrder.Id))
                    {
                        _logger.Debug(
                            "Заказ {KitchenOrderId} уже зарегистрирован для автоподачи. Пропускаем повторную регистрацию",
                            kitchenOrder.Id);
                        return;
                    }

                    // Processing time is taken from the items' completion times, not from the time
                    // of this call, so a late registration still counts the delay from when the
                    // kitchen finished.
                    var processedTime = GetOrderProcessedTime(freshKitchenOrder);
                    if (!processedTime.HasValue)
                    {
                        _logger.Warning(
                            "Не удалось определить время перевода заказа {KitchenOrderId} в статус Собран. Используем текущее время",
                            kitchenOrder.Id);
                        processedTime = DateTime.Now;
                    }

                    // A configured delay of zero or less falls back to 15 minutes;
                    // CheckAndExecuteAutoServe applies the same rule.
                    var autoServeDelay = config.AutoServeDelayMinutes > 0 ? config.AutoServeDelayMinutes : 15;
                    var timeSinceProcessed = DateTime.Now - processedTime.Value;
                    // Example with a 15-minute delay: processed at 12:00 and registered at 12:10
                    // gives 10 minutes, so it is stored and served on a check at 12:15 or later.
                    // Registered at 12:20, it gives 20 minutes and is not stored here, though the
                    // system scan can still pick it up if its base order has placement data.
                    if (timeSinceProcessed.TotalMinutes >= autoServeDelay)
                    {
                        // Мягкая защита: заказ НЕ регистрируем — выполнение не должно упасть.
                        _logger.Warning(
                            "Заказ {KitchenOrderId} был переведен в статус Собран {TimeSinceProcessed:F1} минут назад (более {DelayMinutes} минут). Пропускаем регистрацию для автоподачи, так как заказ уже должен быть обработан",
                            kitchenOrder.Id,
                            timeSinceProcessed.TotalMinutes, autoServeDelay);
                        return;
                    }

                    _registeredOrders[kitchenOrder.Id] = processedTime.Value;
                    _logger.Information(
                        "Заказ {KitchenOrderId} (базовый заказ {BaseOrderId}) зарегистрирован для автоподачи через {DelayMinutes} минут. " +
                        "Время перевода в Собран: {ProcessedTime}, прошло с момента перевода: {TimeSinceProcessed:F1} минут",
                        kitchenOrder.Id,
                        kitchenOrder.BaseOrderId,
                        autoServeDelay, processedTime.Value, timeSinceProcessed.TotalMinutes);
                }
            }, _logger, "RegisterForAutoServe", description: $"Регистрация автоподачи для заказа {kitchenOrder?.Id}");
        }

        /// <summary>
        /// Отменить автоматическую подачу для кухонного заказа
        /// </summary>
        /// <param name="kitchenOrderId">ID кухонного заказа</param>
        public void CancelAutoServe(Guid kitchenOrderId)
        {
            // Removing an absent ID does nothing and logs nothing, so this can be called for
            // orders that were never registered.
            lock (_lockObject)
            {
                if (_registeredOrders.Remove(kitchenOrderId))
                {
                    _logger.Information("Автоподача отменена для кухонного заказа {KitchenOrderId}", kitchenOrderId);
                }
            }
        }

        /// <summary>
        /// Выполнить автоматическую подачу кухонного заказа
        /// </summary>
        /// <param name="kitchenOrder">Кухонный заказ</param>
        /// <returns>true, если автоподача выполнена успешно</returns>
        public bool ExecuteAutoServe(Resto.Front.Api.Data.Kitchen.IKitchenOrder kitchenOrder)
        {
            // Returns the result of the wrapped lambda; every failure path returns false rather
            // than throwing.
            return DebugHelper.MeasureExecution(() =>
            {
                if (kitchenOrder == null)
                {
                    _logger.Warning("Попытка выполнить автоподачу для null кухонного заказа");
                    return false;
                }

                try
                {
                    var baseOrder = _operationService.GetOrderById(kitchenOrder.BaseOrderId);
                    if (baseOrder == null)
                    {
                        _logger.Warning("Не удалось найти базовый заказ {BaseOrderId} для автоподачи кухонного заказа {KitchenOrderId}",
                            kitchenOrder.BaseOrderId, kitchenOrder.Id);
                        return false;
                    }

                    // Serving acts on the base order, not the kitchen order. The registration is
                    // dropped only on success, so a failed serve stays in the map and is retried
                    // on the next check.
                    var success = _orderServeService.ServeOrder(baseOrder);
                    if (success)
                    {
                        CancelAutoServe(kitchenOrder.Id);
                    }

                    return success;
                }
                catch (Exception ex)
                {
                    // Exceptions from lookup or serving are logged and turned into false, so one
                    // bad order cannot stop the loop in CheckAndExecuteAutoServe.
                    _logger.Error(ex, "Ошибка при выполнении автоподачи для кухонного заказа {KitchenOrderId}", kitchenOrder.Id);
                    return false;
                }
            }, _logger, "ExecuteAutoServe", description: $"Выполнение автоподачи для заказа {kitchenOrder?.Id}");
        }

        /// <summary>
        /// Проверить и выполнить автоподачу для заказов, которые готовы
        /// </summary>
        public void CheckAndExecuteAutoServe()
        {
            DebugHelper.MeasureExecution(() =>
            {
                var config = _configService.Get();
                // Without configuration nothing is checked, not even orders already in the map.
                if (config == null)
                {
                    return;
                }

                var autoServeDelay = config.AutoServeDelayMinutes > 0 ? config.AutoServeDelayMinutes : 15;

                // The cache snapshot is taken before the system scan, so orders that the scan
                // restores into the map appear only in the scan's list during this pass.
                var ordersToServeFromCache = GetOrdersToServeFromCache();
                var ordersToServeFromSystem = GetOrdersToServeFromSystem(config);

                // Orders present in both lists are handled once. The cache entry comes first in
                // the concatenation and wins, and both carry the same time anyway, because the
                // scan reuses an existing map entry.
                var processedOrderIds = new HashSet<Guid>();

                foreach (var (orderId, processedTime) in ordersToServeFromCache.Concat(ordersToServeFromSystem))
                {
                    if (!processedOrderIds.Add(orderId))
                    {
                        continue;
                    }

                    // Example: with a delay of 15 and processing at 12:00, a check at 12:14 skips
                    // the order and one at 12:15 serves it, since reaching exactly the delay
                    // counts as due.
                    var timeSinceProcessed = DateTime.Now - processedTime;
                    if (timeSinceProcessed.TotalMinutes < autoServeDelay)
                    {
                        continue;
                    }

                    // ProcessOrderForAutoServe re-reads the kitchen order and does its own served
                    // check, so an order served by hand since the snapshot is unregistered rather
                    // than served again.
                    ProcessOrderForAutoServe(orderId);
                }
            }, _logger, "CheckAndExecuteAutoServe", description: "Проверка и выполнение автоподачи");
        }

        /// <summary>
        /// Получить заказы, которые нужно подать из кэша
        /// </summary>
        private List<(Guid, DateTime)> GetOrdersToServeFromCache()
        {
            lock (_lockObject)
            {
                // Copies the map into a list under the lock, so the caller can iterate without
                // holding the lock while orders are served.
                return _registeredOrders.Select(kvp => (kvp.Key, kvp.Value)).ToList();
            }
        }

        /// <summary>
        /// Получить заказы, которые нужно подать из системы (для заказов, пропущенных при перезагрузке плагина)
        /// </summary>
        private List<(Guid, DateTime)> GetOrdersToServeFromSystem(OrderPickupConfig config)
        {
            var result = new List<(Guid, DateTime)>();

            try
            {
                // Scans every kitchen order, so orders whose registration never happened or was
                // lost are still found, as long as they are fully processed and not yet served.
                var allKitchenOrders = _operationService.GetKitchenOrders();
                var processedOrders = allKitchenOrders
                    .Where(o => IsOrderProcessed(o) && !IsOrderServed(o))
                    .ToList();

                foreach (var kitchenOrder in processedOrders)
                {
                    try
                    {
                        var baseOrder = _operationService.GetOrderById(kitchenOrder.BaseOrderId);
                        if (baseOrder == null)
                        {
                            continue;
                        }

                        var isGroupB = baseOrder.MatchesGroupB(config);
                        var isGroupC = baseOrder.MatchesGroupC(config);

                        if (!isGroupB && !isGroupC)
                        {
                            continue;
                        }

                        // Unlike RegisterForAutoServe, the scan also requires placement data on
                        // the base order.
                        if (!_placementExternalDataService.HasPlacementData(baseOrder))
                        {
                            continue;
                        }

                        DateTime orderProcessedTime;
                        // An existing map entry keeps its stored time. Otherwise the time is
                        // derived from the items and stored, which makes the order part of the
                        // cache from the next check on.
                        lock (_lockObject)
                        {
                            if (!_registeredOrders.TryGetValue(kitchenOrder.Id, out orderProcessedTime))
                            {
                                var processedTime = GetOrderProcessedTime(kitchenOrder);
                                if (!processedTime.HasValue)
                                {
                                    _logger.Warning(
                                        "Не удалось определить время перевода заказа {KitchenOrderId} в статус Собран при восстановлении. Используем текущее время",
                                        kitchenOrder.Id);
                                    // Falling back to the current time restarts the full delay for
                                    // this order.
                                    processedTime = DateTime.Now;
                                }

                                orderProcessedTime = processedTime.Value;
                                _registeredOrders[kitchenOrder.Id] = orderProcessedTime;
                                _logger.Debug(
                                    "Восстановлена регистрация автоподачи для заказа {KitchenOrderId} после перезагрузки плагина. Время перевода в Собран: {ProcessedTime}",
                                    kitchenOrder.Id,
                                    orderProcessedTime);
                            }
                        }

                        result.Add((kitchenOrder.Id, orderProcessedTime));
                    }
                    catch (Exception ex)
                    {
                        // A failure on one order is logged and skipped so the rest of the scan
                        // continues; a failure fetching the list at all yields an empty result.
                        _logger.Warning(ex, "Ошибка при проверке заказа {KitchenOrderId} для автоподачи", kitchenOrder.Id);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Ошибка при получении списка заказов для автоподачи из системы");
            }

            return result;
        }

        /// <summary>
        /// Обработать заказ для автоподачи по ID кухонного заказа
        /// </summary>
        /// <param name="kitchenOrderId">ID кухонного заказа</param>
        private void ProcessOrderForAutoServe(Guid kitchenOrderId)
        {
            try
            {
                // A kitchen order that no longer exists is removed from the map so it is not
                // looked up again on every later check.
                var kitchenOrder = _operationService.TryGetKitchenOrderById(kitchenOrderId);
                if (kitchenOrder == null)
                {
                    _logger.Warning("Кухонный заказ {KitchenOrderId} не найден при проверке автоподачи. Отменяем регистрацию", kitchenOrderId);
                    CancelAutoServe(kitchenOrderId);
                    return;
                }

                if (IsOrderServed(kitchenOrder))
                {
                    _logger.Information("Кухонный заказ {KitchenOrderId} уже подан, отменяем автоподачу", kitchenOrderId);
                    CancelAutoServe(kitchenOrderId);
                    return;
                }

                ExecuteAutoServe(kitchenOrder);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Ошибка при обработке заказа {KitchenOrderId} для автоподачи", kitchenOrderId);
            }
        }

        /// <summary>
        /// Определить время перевода заказа в статус Собран из кухонного заказа
        /// </summary>
        private DateTime? GetOrderProcessedTime(Resto.Front.Api.Data.Kitchen.IKitchenOrder kitchenOrder)
        {
            // Returns null when there are no items, when no non-deleted item has reached
            // Processed, or when none of those items has a completion time; callers then use the
            // current time.
            if (kitchenOrder?.Items == null)
            {
                return null;
            }

            // Example: non-deleted processed items completed at 12:03 and 12:07 give 12:07, the
            // moment the last item finished.
            var cookingItems = kitchenOrder.Items
                .Where(item => !item.Deleted && item.ProcessingStatus >= Resto.Front.Api.Data.Kitchen.KitchenOrderItemProcessingStatus.Processed)
                .ToList();

            if (cookingItems.Count == 0)
            {
                return null;
            }

            // If none of these items has a completion time, DefaultIfEmpty followed by Max returns
            // null (the sequence is DateTime?). In that case callers fall back to the current
            // time.
            return cookingItems
                .Where(item => item.ProcessingCompleteTime.HasValue)
                .Select(item => item.ProcessingCompleteTime)
                .DefaultIfEmpty()
                .Max();
        }

        /// <summary>
        /// Проверить, обработан ли кухонный заказ
        /// </summary>
        private bool IsOrderProcessed(Resto.Front.Api.Data.Kitchen.IKitchenOrder kitchenOrder)
        {
            // All over an empty sequence is true, so a kitchen order whose items are all deleted
            // counts as processed; a null order or null Items gives false. Any status at or above
            // Processed in the enum's order counts.
            return kitchenOrder?.Items?
                .Where(x => !x.Deleted)
                .All(x => x.ProcessingStatus >= Resto.Front.Api.Data.Kitchen.KitchenOrderItemProcessingStatus.Processed) ?? false;
        }

        /// <summary>
        /// Проверить, подан ли кухонный заказ
        /// </summary>
        private bool IsOrderServed(Resto.Front.Api.Data.Kitchen.IKitchenOrder kitchenOrder)
        {
            // Requires every non-deleted item to be exactly Served. As with IsOrderProcessed, an
            // order with only deleted items counts as served, which keeps it out of the system
            // scan.
            return kitchenOrder?.Items?
                .Where(x => !x.Deleted)
                .All(x => x.ProcessingStatus == Resto.Front.Api.Data.Kitchen.KitchenOrderItemProcessingStatus.Served) ?? false;
        }
    }
}
