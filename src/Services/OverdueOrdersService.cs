/*
 * Finds orders that have finished kitchen processing but have not been handed over and have waited
 * longer than the configured delay. Candidates are kitchen orders whose non-deleted items are all
 * at least ProcessingComplete but not all Served. Each candidate's base order is then kept only if
 * it passes a chain of filters: it is not a delivery order flagged with a problem, it matches
 * group A of the remote config, it has placement data with at least one cell, and the external
 * data does not mark it served. Its age runs from the latest item completion time and is compared
 * against the configured overdue delay, which defaults to 15 minutes. Each result holds the order
 * id, the order number and a copy of its placement cells.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ReactiveUI;
using Resto.Front.Api;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Serilog;
using Plugin.App.Extensions;
using Plugin.App.Helpers;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Models.Configs;
using Plugin.App.Models.Placement;
using Plugin.Sdk.Services;
namespace Plugin.App.Services
{
    /// <summary>
    /// Сервис для получения списка просроченных заказов
    /// </summary>
    public class OverdueOrdersService : IOverdueOrdersService
    {
        private readonly ILogger _logger;
        private readonly IOperationService _operationService;
        private readonly IPlacementExternalDataService _placementExternalDataService;
        private readonly IEfoodServedExternalDataService _efoodServedExternalDataService;
        /// <summary>
        /// Holds the OrderPickupConfig, which is read at the start of every GetOverdueOrders call,
        /// so a changed delay or group rule takes effect on the next call.
        /// </summary>
        private readonly RemoteConfigurationService<OrderPickupConfig> _configService;

        public OverdueOrdersService(
            ILogger logger,
            IOperationService operationService,
            IPlacementExternalDataService placementExternalDataService,
            IEfoodServedExternalDataService efoodServedExternalDataService,
            RemoteConfigurationService<OrderPickupConfig> configService)
        {
            _logger = logger;
            _operationService = operationService;
            _placementExternalDataService = placementExternalDataService;
            _efoodServedExternalDataService = efoodServedExternalDataService;
            _configService = configService;
        }

        /// <summary>
        /// Получает список просроченных заказов
        /// </summary>
        /// <returns>Список просроченных заказов</returns>
        public List<OverdueOrderInfo> GetOverdueOrders()
        {
            return DebugHelper.MeasureExecution(() =>
            {
                var overdueOrders = new List<OverdueOrderInfo>();

                try
                {
                    var config = _configService.Get();
                    // A null config yields an empty list before any kitchen order is read.
                    if (config == null)
                    {
                        return overdueOrders;
                    }

                    // A zero or negative delay falls back to 15 minutes: a configured 10 stays 10,
                    // while 0 or -5 becomes 15.
                    var overdueDelayMinutes = config.OverdueDelayMinutes > 0 ? config.OverdueDelayMinutes : 15;
                    // Both checks look only at non-deleted items. A kitchen order whose items are
                    // all deleted counts as both processed and served, because All is true on an
                    // empty set, so it is dropped. An order with null Items is also dropped, since
                    // it fails the processed check.
                    var kitchenOrders = _operationService.GetKitchenOrders().Where(o => IsOrderProcessed(o) && !IsOrderServed(o)).ToList();

                    foreach (var kitchenOrder in kitchenOrders)
                    {
                        // Each kitchen order is checked inside its own try, so a throwing lookup
                        // for one order is logged as a warning and the loop moves on to the next.
                        try
                        {
                            var order = _operationService.GetOrderById(kitchenOrder.BaseOrderId);

                            if (order == null) continue;

                            // Delivery orders flagged with a problem are skipped whatever their
                            // age.
                            if (order is IDeliveryOrder rdOrder && rdOrder.HasProblem) continue;

                            if (!order.MatchesGroupA(config)) continue;

                            if (!_placementExternalDataService.HasPlacementData(order)) continue;

                            if (_efoodServedExternalDataService.IsServed(order)) continue;

                            var placementContract = _placementExternalDataService.ReadPlacementData(order);

                            // A null contract, null Cells or an empty list all skip the order, so
                            // every returned OverdueOrderInfo carries at least one cell.
                            if (placementContract?.Cells == null || placementContract.Cells.Count == 0) continue;

                            // Проверяем просрочку на основе времени готовности собранного заказа
                            var processingCompleteTime = GetProcessingCompleteTime(kitchenOrder);
                            // Null here means that no non-deleted item has a completion time
                            // recorded.
                            if (!processingCompleteTime.HasValue)
                            {
                                _logger.Debug(
                                    "Время сборки недоступно для кухонного заказа {KitchenOrderId}, пропускаем проверку просрочки",
                                    kitchenOrder.Id);
                                continue;
                            }

                            var timeSinceProcessed = DateTime.Now - processingCompleteTime.Value;
                            // Example with a 15-minute delay and a latest completion at 10:07: at
                            // 10:15 the age is 8 minutes and the order is skipped. At 10:22 the
                            // age reaches 15, and the order is reported, because the test is
                            // strictly less-than.
                            if (timeSinceProcessed.TotalMinutes < overdueDelayMinutes)
                            {
                                _logger.Debug(
                                    "Заказ {OrderNumber} еще не просрочен. Время с момента сборки: {TimeSinceProcessed} минут",
                                    order.Number,
                                    timeSinceProcessed.TotalMinutes);
                                continue;
                            }

                            _logger.Debug(
                                "Заказ {OrderNumber} просрочен. Время с момента сборки: {TimeSinceProcessed} минут (требуется {OverdueDelayMinutes} минут)",
                                order.Number,
                                timeSinceProcessed.TotalMinutes,
                                overdueDelayMinutes);

                            // ToList copies the cells, so the result does not share the contract's
                            // collection.
                            var overdueOrderInfo = new OverdueOrderInfo
                            {
                                OrderId = order.Id,
                                OrderNumber = order.Number.ToString(),
                                PlacementCells = placementContract.Cells.ToList()
                            };

                            overdueOrders.Add(overdueOrderInfo);
                        }
                        catch (Exception ex)
                        {
                            _logger.Warning(ex, "Ошибка при проверке заказа {KitchenOrderId} на просрочку", kitchenOrder.Id);
                        }
                    }

                    _logger.Debug("Найдено просроченных заказов: {Count}", overdueOrders.Count);
                }
                catch (Exception ex)
                {
                    // Errors outside the per-order loop, such as a failing config or kitchen order
                    // read, are logged here, and the list gathered up to that point is still
                    // returned.
                    _logger.Error(ex, "Ошибка при получении списка просроченных заказов");
                }

                return overdueOrders;
            }, _logger, description: "Получение списка просроченных заказов");
        }

        /// <summary>
        /// Проверяет, что заказ собран
        /// </summary>
        /// <param name="kitchenOrder">Кухонный заказ</param>
        /// <returns>True, если заказ собран</returns>
        private bool IsOrderProcessed(IKitchenOrder kitchenOrder)
        {
            // The == true comparison turns a null kitchen order or null Items into false. Any
            // status ordered at or above ProcessingComplete counts as processed.
            return kitchenOrder?.Items?
                .Where(x => x.Deleted == false)
                .All(x => x.ProcessingStatus >= KitchenOrderItemProcessingStatus.ProcessingComplete) == true;
        }

        /// <summary>
        /// Проверяет, что заказ передан
        /// </summary>
        /// <param name="kitchenOrder">Кухонный заказ</param>
        /// <returns>True, если заказ передан</returns>
        private bool IsOrderServed(IKitchenOrder kitchenOrder)
        {
            // This check needs every non-deleted item to be exactly Served. An order with even one
            // item only at ProcessingComplete therefore stays a candidate.
            return kitchenOrder?.Items?
                .Where(x => x.Deleted == false)
                .All(x => x.ProcessingStatus == KitchenOrderItemProcessingStatus.Served) == true;
        }

        /// <summary>
        /// Получает время готовности собранного заказа
        /// </summary>
        /// <param name="kitchenOrder">Кухонный заказ</param>
        /// <returns>Время готовности собранного заказа или null, если не определено</returns>
        private DateTime? GetProcessingCompleteTime(IKitchenOrder kitchenOrder)
        {
            // A null kitchen order or null Items gives no time, and the caller then skips the
            // order with a debug message.
            if (kitchenOrder?.Items == null)
            {
                return null;
            }

            var relevantItems = kitchenOrder.Items
                .Where(item => item.Deleted == false)
                .ToList();

            if (relevantItems.Count == 0)
            {
                return null;
            }

            // Returns the latest completion time among non-deleted items, so the order ages from
            // the moment its last item finished. Items without a time are filtered out first. If
            // none remain, DefaultIfEmpty supplies a null DateTime? and Max returns null. Example:
            // items done at 10:00 and 10:07 plus one without a time give 10:07.
            return relevantItems
                .Where(item => item.ProcessingCompleteTime.HasValue)
                .Select(item => item.ProcessingCompleteTime)
                .DefaultIfEmpty()
                .Max();
        }
    }
}
