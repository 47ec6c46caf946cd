/*
 * Stores a list of pickup cells for an order as JSON under one external-data key, and reads it
 * back. Writing sets an anchor cell, validates the input, reloads the order and takes a snapshot
 * of its kitchen order's item statuses. It then puts the box and cell numbers at the front of the
 * order comment, reloads the order again and writes the JSON to the order and then to the kitchen
 * order. Last, it compares item statuses with the snapshot and restores any that changed. Edit
 * conflicts lead to up to three further attempts with growing pauses. Reading returns null when
 * the data is missing or the JSON cannot be parsed. The instance holds only readonly services and
 * one options object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Plugin.App.Helpers;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.App.Models.Placement;
using Plugin.Sdk.Models.CacheOptions;
using Plugin.Sdk.Services;
using Plugin.Sdk.Extensions;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Extensions;
using Serilog;

namespace Plugin.App.Services
{
    /// <summary>
    /// Сервис для работы с external data заказа, связанной с размещением в ячейках
    /// Ключ: braleria.icity.pickup.cells
    /// </summary>
    public class PlacementExternalDataService : IPlacementExternalDataService
    {
        /// <summary>
        /// The same key is used for the order's copy and the kitchen order's copy, and for reads
        /// and presence checks, so the copies stay in step.
        /// </summary>
        private const string ExternalDataKey = "braleria.icity.pickup.cells";
        /// <summary>
        /// Number of further attempts made by RetryWritePlacementData after the first write hits an
        /// edit conflict. The first try is not counted, so at most four writes happen in all.
        /// </summary>
        private const int MaxRetryAttempts = 3;
        /// <summary>
        /// Base pause between retries, multiplied by the attempt number: 150 ms after attempt 1 and
        /// 300 ms after attempt 2. No pause follows the last attempt, so at most 450 ms is spent
        /// sleeping.
        /// </summary>
        private const int RetryDelayMs = 150;
        
        private readonly ILogger _logger;
        private readonly IOperationService _operationService;
        private readonly ICredentials _credentials;
        private readonly IOrderServeService _orderServeService;
        private readonly Plugin.Sdk.Interfaces.IExternalDataService _externalDataService;
        private readonly RemoteConfigurationService<OrderPickupConfig> _configService;

        public PlacementExternalDataService(
            ILogger logger,
            IOperationService operationService,
            Plugin.Sdk.Interfaces.IExternalDataService externalDataService,
            RemoteConfigurationService<OrderPickupConfig> configService,
            ICredentials credentials,
            IOrderServeService orderServeService)
        {
            _logger = logger;
            _operationService = operationService;
            _externalDataService = externalDataService;
            _configService = configService;
            _credentials = credentials;
            _orderServeService = orderServeService;
        }

        /// <summary>
        /// Passed only to the order-level SetOrderExternalData call and reused by every write. The
        /// kitchen-order copy does not use these options; its visibility comes from the isPublic
        /// value computed in WriteExternalDataWithStatusProtection.
        /// </summary>
        private readonly ExternalDataCacheOptions ExternalDataOptions = new ExternalDataCacheOptions
        {
            IsPublic = true,
            SwitchPublicToPrivateWhenOrderClosed = true,
            CacheType = CacheType.Sliding,
            ExpirationOptions = new CacheExpirationOptions
            {
                UseSlidingExpiration = false,
                CacheExpiration = 2.Hours()
            }
        };

        /// <summary>
        /// Читает данные размещения из external data заказа
        /// </summary>
        public PlacementContract? ReadPlacementData(IOrder order)
        {
            // The lambda runs inside DebugHelper.MeasureExecution, which gets the logger and a
            // label, and the lambda's result is returned to the caller.
            return DebugHelper.MeasureExecution(() =>
            {
                if (order == null)
                {
                    return null;
                }

                // Empty or whitespace-only data is treated the same as no data, matching
                // HasPlacementData.
                var jsonValue = _externalDataService.TryGetOrderExternalData(ExternalDataKey, order);
                
                if (string.IsNullOrWhiteSpace(jsonValue))
                {
                    return null;
                }

                try
                {
                    // A stored literal null deserializes to a null contract, so callers can get
                    // null here without a warning being logged.
                    var placementData = JsonSerializer.Deserialize<PlacementContract>(jsonValue);
                    return placementData;
                }
                catch (JsonException ex)
                {
                    // The raw JSON goes into the warning so malformed data can be inspected. Any
                    // other exception is logged as an error, and both paths return null instead of
                    // throwing.
                    _logger.Warning(ex, "Не удалось десериализовать данные размещения для заказа {OrderId}. JSON: {JsonValue}", 
                        order.Id, jsonValue);
                    return null;
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Ошибка при чтении данных размещения для заказа {OrderId}", order.Id);
                    return null;
                }
            }, _logger, "ReadPlacementData", description: $"Чтение данных размещения для заказа {order?.Id}");
        }

        /// <summary>
        /// Записывает данные размещения в external data заказа с защитой статусов позиций кухонного заказа
        /// </summary>
        public bool WritePlacementData(IOrder order, List<PlacementCell> placementCells)
        {
           return DebugHelper.MeasureExecution(() =>
           {
               // The anchor cell is set on the incoming list before validation, so callers see
               // this change on their list even when the method later returns false.
               AnchorCellHelper.SetAnchorCell(placementCells, _externalDataService, _configService.Get(), _logger);
               
                if (!ValidateInput(order, placementCells))
                {
                    return false;
                }

                // A fresh copy is loaded so the kitchen-order lookup and the write do not work
                // from a stale order object passed in by the caller.
                var freshOrder = _operationService.GetOrderById(order.Id);
                if (freshOrder == null)
                {
                    _logger.Warning("Не удалось получить свежую версию заказа {OrderId} для записи данных размещения", order.Id);
                    return false;
                }

                var kitchenOrder = GetKitchenOrderByBaseOrderId(freshOrder.Id);
                // Statuses are captured before the comment change and the external-data writes.
                // Any item status that either step changes can then be found and put back by
                // CheckAndRestoreStatuses. This is null when there is no kitchen order or the
                // snapshot failed, and in that case no restore happens.
                var savedStatuses = SaveKitchenOrderStatusesIfNeeded(kitchenOrder);

                // Uses the caller's order, not freshOrder, for the check against the existing
                // comment. AddComment handles its own failures and never stops the data write.
                AddComment(placementCells, order);
                
                // Reloaded because AddComment may have just changed the order's comment. Writing
                // with the version loaded earlier could then raise EntityModifiedException.
                freshOrder = _operationService.GetOrderById(order.Id);

                try
                {
                    // Exceptions from the kitchen-order write are handled inside this call. What
                    // reaches the catches below comes from the order-level write or from status
                    // restoration.
                    return WriteExternalDataWithStatusProtection(freshOrder, placementCells, kitchenOrder, savedStatuses);
                }
                catch (EntityModifiedException entityModifiedException)
                {
                    _logger.Warning(entityModifiedException, 
                        "Заказ {OrderId} был изменен во время записи данных размещения. Попытка повтора с обновленной версией заказа", 
                        order.Id);
                    // Both conflict types start the same retry loop. The loop repeats the reload,
                    // snapshot and write but not AddComment or the anchor-cell step.
                    return RetryWritePlacementData(order, placementCells);
                }
                catch (EntityAlreadyInUseException entityAlreadyInUseException)
                {
                    _logger.Warning(entityAlreadyInUseException,
                        "Сущности заказа {OrderId} заняты другим edit session во время записи данных размещения. Попытка повтора с обновленной версией заказа",
                        order.Id);
                    return RetryWritePlacementData(order, placementCells);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Ошибка при записи данных размещения для заказа {OrderId}", order.Id);
                    return false;
                }
            }, _logger, "WritePlacementData", description: $"Запись данных размещения для заказа {order?.Id}");
        }

        /// <summary>
        /// Puts the box and cell numbers at the front of the order comment so they show on the
        /// kitchen screen. Example: cells 5 and 7 in box 3 with the comment "Позвонить" give "Бокс:
        /// 3. Ячейки: 5, 7. Позвонить". Every exception is caught and logged as a warning, so
        /// comment failures never affect the placement write.
        /// </summary>
        private void AddComment(List<PlacementCell> placementCells, IOrder baseOrder)
        {
            try
            {
                // Callers reach this only after ValidateInput, so the list has at least one cell
                // and First() does not throw.
                var cabinetNum = placementCells.First().CabinetNum;
                
                // The comment names a single box, so lists that span several boxes are skipped and
                // no comment is written.
                if (placementCells.Any(c=> c.CabinetNum != cabinetNum))
                {
                    _logger.Warning(
                        "Добавление комментария на кухонный экран будет пропущено." +
                        " Ячейки размещения заказа {OrderId} находятся в разных боксах." +
                        " Это некорректно.",
                        baseOrder.Id);
                    return;
                }
                
                // A single cell uses the singular label. Several cells are joined with ", " in
                // list order.
                var cellNumbers = placementCells.Count == 1
                    ? $"Ячейка: {placementCells.First().Num}"
                    : $"Ячейки: {string.Join(", ", placementCells.Select(c => c.Num))}";
                
                var cabinetInfo = $"Бокс: {cabinetNum}. {cellNumbers}";

                if (baseOrder is IDeliveryOrder deliveryOrder)
                {
                    // The check runs against the comment of the object passed in. If the same text
                    // is already there, nothing is added, so repeated writes with the same cells
                    // do not duplicate it. A different cell set is added in front again.
                    if (deliveryOrder.Comment?.Contains(cabinetInfo) == true)
                    {
                        return;
                    }

                    // The delivery order is reloaded before ChangeDeliveryComment so the new
                    // comment is built on the latest text and revision.
                    deliveryOrder = _operationService.TryGetDeliveryOrderById(deliveryOrder.Id);
                    if (deliveryOrder == null)
                    {
                        _logger.WithoutSentry().Warning(
                            "Не удалось добавить комментарий: TryGetDeliveryOrderById вернул null для заказа {OrderId}.",
                            baseOrder.Id);
                        return;
                    }

                    var baseComment = deliveryOrder.Comment;
                    // A blank or whitespace comment is replaced by the cell text alone. Otherwise
                    // the cell text goes first, followed by ". " and the old comment.
                    var newComment = string.IsNullOrWhiteSpace(baseComment) ? cabinetInfo : $"{cabinetInfo}. {baseComment}";
                    _operationService.ChangeDeliveryComment(newComment, deliveryOrder, _credentials);
                }
                else
                {
                    if (baseOrder.Comment?.Contains(cabinetInfo) == true)
                    {
                        return;
                    }

                    var baseOrderId = baseOrder.Id;
                    // Same reload-then-change sequence as the delivery branch, but through the
                    // plain order API and ChangeOrderComment.
                    baseOrder = _operationService.TryGetOrderById(baseOrderId);
                    if (baseOrder == null)
                    {
                        _logger.WithoutSentry().Warning(
                            "Не удалось добавить комментарий: TryGetOrderById вернул null для заказа {OrderId}.",
                            baseOrderId);
                        return;
                    }

                    var baseComment = baseOrder.Comment;
                    var newComment = string.IsNullOrWhiteSpace(baseComment) ? cabinetInfo : $"{cabinetInfo}. {baseComment}";
                    _operationService.ChangeOrderComment(newComment, baseOrder, _credentials);
                }
                
                // At this point baseOrder holds the reloaded order in the non-delivery branch and
                // the original object in the delivery branch. Only Number and Id are read from it.
                _logger.Information("Комментарий {Comment} к заказу {Num}:{Id} успешно добавлен", cabinetInfo, baseOrder.Number, baseOrder.Id);
            }
            catch (Exception ex)
            {
                _logger.WithoutSentry().Warning("Не удалось добавить комментарий, ошибка: {Type}: {Msg}", ex.GetType().Name, ex.Message);
            }
        }

        /// <summary>
        /// A null order or a null or empty cell list fails validation with a warning and nothing is
        /// written.
        /// </summary>
        private bool ValidateInput(IOrder order, List<PlacementCell>? placementCells)
        {
            if (order == null)
            {
                _logger.Warning("Попытка записи данных размещения для null заказа");
                return false;
            }

            if (placementCells == null || placementCells.Count == 0)
            {
                _logger.Warning("Попытка записи пустого списка ячеек размещения для заказа {OrderId}", order.Id);
                return false;
            }
            return true;
        }

        private IKitchenOrder? GetKitchenOrderByBaseOrderId(Guid baseOrderId)
        {
            // Takes the first kitchen order whose BaseOrderId matches. When none matches, null is
            // returned and all kitchen-order steps are skipped.
            var kitchenOrder = _operationService.GetKitchenOrders().FirstOrDefault(ko => ko.BaseOrderId == baseOrderId);
            
            if (kitchenOrder == null)
            {
                _logger.Debug("Не найден кухонный заказ для базового заказа {OrderId}", baseOrderId);
            }
            
            return kitchenOrder;
        }

        private Dictionary<Guid, KitchenOrderItemProcessingStatus>? SaveKitchenOrderStatusesIfNeeded(IKitchenOrder? kitchenOrder)
        {
            if (kitchenOrder == null)
            {
                return null;
            }

            // The snapshot maps kitchen item ids to processing statuses. A null result only causes
            // a warning, and the write still goes ahead without status protection.
            var savedStatuses = _orderServeService.SaveKitchenOrderStatuses(kitchenOrder);
            if (savedStatuses == null)
            {
                _logger.Warning(
                    "Не удалось сохранить статусы кухонного заказа {KitchenOrderId} перед записью данных размещения", 
                    kitchenOrder.Id);
            }
            
            return savedStatuses;
        }

        private bool WriteExternalDataWithStatusProtection(
            IOrder order,
            List<PlacementCell> placementCells,
            IKitchenOrder? kitchenOrder,
            Dictionary<Guid, KitchenOrderItemProcessingStatus>? savedStatuses)
        {
            // Returns true when every step finishes. Exceptions from the order-level write or from
            // restoration pass up to the caller, which decides whether to retry.
            return DebugHelper.MeasureExecution(() =>
            {
                _logger.Debug("Начало записи external data для заказа {OrderId}. Статус заказа: {OrderStatus}, Ячеек: {CellCount}", 
                    order.Id, order.Status, placementCells?.Count ?? 0);

                // Only Cells is set on the contract, so the stored JSON reflects the cell list as
                // it is after the anchor-cell step.
                var contract = new PlacementContract
                {
                    Cells = placementCells
                };

                var jsonValue = JsonSerializer.Serialize(contract);
                // Used only for the kitchen-order copy: it is private while the order is
                // NotPrinted and public in every other status.
                var isPublic = order.Status != OrderStatus.NotPrinted;

                _logger.Debug("Подготовлены данные для записи external data. Ключ: {Key}, IsPublic: {IsPublic}, JSON длина: {JsonLength}, Ячейки: {Cells}", 
                    ExternalDataKey, 
                    isPublic, 
                    jsonValue?.Length ?? 0,
                    string.Join(", ", placementCells.Select(c => $"Бокс {c.CabinetNum}, Ячейка {c.Num}")));

                if (kitchenOrder != null)
                {
                    _logger.Debug("Кухонный заказ найден: {KitchenOrderId}. Сохранено статусов: {SavedStatusesCount}", 
                        kitchenOrder.Id, savedStatuses?.Count ?? 0);
                    
                    if (savedStatuses != null && savedStatuses.Count > 0)
                    {
                        var statusesInfo = string.Join(", ", savedStatuses.Select(kvp => $"ItemId={kvp.Key}, Status={kvp.Value}"));
                        _logger.Debug("Сохраненные статусы позиций кухонного заказа {KitchenOrderId}: {StatusesInfo}", 
                            kitchenOrder.Id, statusesInfo);
                    }
                }
                else
                {
                    _logger.Debug("Кухонный заказ не найден для базового заказа {OrderId}", order.Id);
                }

                // The order-level write comes first. If it throws, the kitchen order is not
                // touched and no restoration happens in this attempt.
                _externalDataService.SetOrderExternalData(
                    ExternalDataKey,
                    jsonValue,
                    order,
                    ExternalDataOptions);

                _logger.Information("Данные размещения успешно записаны для заказа {OrderId}. Ячейки: {Cells}", 
                    order.Id, 
                    string.Join(", ", placementCells.Select(c => $"Бокс {c.CabinetNum}, Ячейка {c.Num}")));

                // A failure here is logged and not rethrown, so the order write already done still
                // counts as success and status restoration below still runs.
                try
                {
                    if (kitchenOrder != null)
                    {
                        _logger.Debug("Запись external data в кухонный заказ {KitchenOrderId} для заказа {OrderId}. Ключ: {Key}, Значение: {Value}", 
                            kitchenOrder.Id, order.Id, ExternalDataKey, jsonValue);
                        
                        // The kitchen order copy gets the exact same JSON string as the order,
                        // under the same key.
                        _operationService.AddOrUpdateKitchenOrderExternalData(
                            kitchenOrder,
                            ExternalDataKey,
                            jsonValue,
                            isPublic);
                        
                        _logger.Debug("External data успешно записана в кухонный заказ {KitchenOrderId}", kitchenOrder.Id);
                    }
                    else
                    {
                        _logger.Debug("Кухонный заказ не найден для записи external data, пропускаем запись в кухонный заказ для заказа {OrderId}", order.Id);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Не удалось записать external data в кухонный заказ для заказа {OrderId}", order.Id);
                }

                _logger.Debug("Проверка и восстановление статусов кухонного заказа после записи external data для заказа {OrderId}", order.Id);
                // Runs even if the kitchen-order write above failed, because the order-level write
                // alone may have changed item statuses.
                CheckAndRestoreStatuses(kitchenOrder, savedStatuses);
                
                _logger.Debug("Завершение записи external data для заказа {OrderId}", order.Id);

                return true;
            }, _logger, "WriteExternalDataWithStatusProtection", description: $"Запись external data для заказа {order?.Id} с защитой статусов");
        }

        /// <summary>
        /// Compares live kitchen item statuses with the snapshot and writes the snapshot back when
        /// any differ. It returns early when there is no kitchen order, no snapshot, or the kitchen
        /// order cannot be reloaded.
        /// </summary>
        private void CheckAndRestoreStatuses(
            IKitchenOrder? kitchenOrder,
            Dictionary<Guid, KitchenOrderItemProcessingStatus>? savedStatuses)
        {
            if (kitchenOrder == null)
            {
                _logger.Debug("Кухонный заказ не указан, пропускаем проверку статусов");
                return;
            }

            if (savedStatuses == null || savedStatuses.Count == 0)
            {
                _logger.Debug("Сохраненные статусы отсутствуют для кухонного заказа {KitchenOrderId}, пропускаем проверку", kitchenOrder.Id);
                return;
            }

            _logger.Debug("Получение обновленного кухонного заказа {KitchenOrderId} для проверки статусов", kitchenOrder.Id);
            // A fresh copy is needed because the object passed in still holds the statuses from
            // before the writes.
            var updatedKitchenOrder = _operationService.TryGetKitchenOrderById(kitchenOrder.Id);
            if (updatedKitchenOrder == null)
            {
                _logger.Warning(
                    "Не удалось получить обновленный кухонный заказ {KitchenOrderId} для проверки статусов", 
                    kitchenOrder.Id);
                return;
            }

            _logger.Debug("Сравнение статусов позиций кухонного заказа {KitchenOrderId}. Всего позиций: {TotalItems}, Сохранено статусов: {SavedCount}", 
                kitchenOrder.Id, 
                updatedKitchenOrder.Items.Count(item => !item.Deleted),
                savedStatuses.Count);

            // Only items that are not deleted and appear in the snapshot are compared. Items added
            // after the snapshot are ignored. Example: item A saved as Cooking and now Processed
            // is included; an unchanged item is not.
            var changedStatuses = updatedKitchenOrder.Items
                .Where(item => !item.Deleted && savedStatuses.ContainsKey(item.Id))
                .Where(item => item.ProcessingStatus != savedStatuses[item.Id])
                .Select(item => (ItemId: item.Id, SavedStatus: savedStatuses[item.Id], CurrentStatus: item.ProcessingStatus))
                .ToList();

            if (changedStatuses.Count == 0)
            {
                _logger.Debug("Статусы позиций кухонного заказа {KitchenOrderId} не изменились после записи external data", kitchenOrder.Id);
                return;
            }

            var changedStatusesInfo = string.Join(", ", 
                changedStatuses.Select(cs => 
                    $"ItemId={cs.ItemId}, Saved={cs.SavedStatus} -> Current={cs.CurrentStatus}"));
            
            _logger.Warning(
                "Статусы позиций кухонного заказа {KitchenOrderId} изменились после записи external data. Изменено позиций: {ChangedCount}. Изменения: {ChangedStatusesInfo}", 
                kitchenOrder.Id, 
                changedStatuses.Count,
                changedStatusesInfo);

            _logger.Debug("Начало восстановления статусов кухонного заказа {KitchenOrderId}", kitchenOrder.Id);
            // The whole snapshot is passed, not only the changed items. A false result is logged
            // as an error and is not retried.
            var restored = _orderServeService.RestoreKitchenOrderStatuses(updatedKitchenOrder, savedStatuses);
            
            if (!restored)
            {
                _logger.Error(
                    "Не удалось восстановить статусы позиций кухонного заказа {KitchenOrderId} после записи external data", 
                    kitchenOrder.Id);
                return;
            }

            _logger.Information(
                "Статусы позиций кухонного заказа {KitchenOrderId} успешно восстановлены после записи external data. Восстановлено позиций: {RestoredCount}", 
                kitchenOrder.Id,
                changedStatuses.Count);
        }

        /// <summary>
        /// Each attempt starts over with a reload of the order, a new kitchen-order lookup and a
        /// new status snapshot, so nothing from the failed attempt is reused. Conflicts pause and
        /// try again. Any other exception, or a missing order, ends the loop with false at once.
        /// </summary>
        private bool RetryWritePlacementData(IOrder order, List<PlacementCell> placementCells)
        {
            for (var attempt = 1; attempt <= MaxRetryAttempts; attempt++)
            {
                try
                {
                    var freshOrder = _operationService.GetOrderById(order.Id);
                    if (freshOrder == null)
                    {
                        _logger.Error(
                            "Не удалось получить заказ {OrderId} для повторной попытки записи данных размещения (попытка {Attempt}/{MaxAttempts})", 
                            order.Id, attempt, MaxRetryAttempts);
                        return false;
                    }

                    var kitchenOrder = GetKitchenOrderByBaseOrderId(freshOrder.Id);
                    var savedStatuses = SaveKitchenOrderStatusesIfNeeded(kitchenOrder);

                    // The snapshot taken in this attempt protects only this attempt's write and
                    // restoration.
                    var success = WriteExternalDataWithStatusProtection(freshOrder, placementCells, kitchenOrder, savedStatuses);

                    if (success)
                    {
                        _logger.Information(
                            "Данные размещения успешно записаны для заказа {OrderId} после повторной попытки {Attempt}/{MaxAttempts}", 
                            freshOrder.Id, attempt, MaxRetryAttempts);
                    }

                    return success;
                }
                catch (EntityModifiedException entityModifiedException)
                {
                    // On attempt 3 the loop stops and returns false without sleeping. Earlier
                    // attempts pause 150 × attempt milliseconds, blocking the calling thread.
                    var isLastAttempt = attempt >= MaxRetryAttempts;
                    _logger.Warning(entityModifiedException,
                        "Повторная попытка {Attempt}/{MaxAttempts} записи данных размещения для заказа {OrderId} завершилась конфликтом изменения сущности",
                        attempt, MaxRetryAttempts, order.Id);

                    if (isLastAttempt)
                    {
                        return false;
                    }

                    System.Threading.Thread.Sleep(RetryDelayMs * attempt);
                }
                catch (EntityAlreadyInUseException entityAlreadyInUseException)
                {
                    // Handled the same way as a modification conflict: same count, same growing
                    // pause, same false after the last attempt.
                    var isLastAttempt = attempt >= MaxRetryAttempts;
                    _logger.Warning(entityAlreadyInUseException,
                        "Повторная попытка {Attempt}/{MaxAttempts} записи данных размещения для заказа {OrderId} завершилась блокировкой сущностей другим edit session",
                        attempt, MaxRetryAttempts, order.Id);

                    if (isLastAttempt)
                    {
                        return false;
                    }

                    System.Threading.Thread.Sleep(RetryDelayMs * attempt);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, 
                        "Ошибка при повторной попытке {Attempt}/{MaxAttempts} записи данных размещения для заказа {OrderId}", 
                        attempt, MaxRetryAttempts, order.Id);
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Проверяет, есть ли данные размещения в external data заказа
        /// </summary>
        public bool HasPlacementData(IOrder order)
        {
            // This check only looks for non-blank data under the key and does not parse the JSON.
            // Data that ReadPlacementData would fail to parse still counts as present here.
            if (order == null)
            {
                return false;
            }

            var placementData = _externalDataService.TryGetOrderExternalData(ExternalDataKey, order);
            return !string.IsNullOrWhiteSpace(placementData);
        }

        /// <summary>
        /// Reads any key straight from the order's own external data through an extension method,
        /// not through the SDK service used elsewhere. It returns null for a null order or a blank
        /// key.
        /// </summary>
        private string GetExternalDataValue(IOrder order, string key)
        {
            if (order == null || string.IsNullOrWhiteSpace(key))
            {
                return null;
            }

            var value = order.TryGetOrderExternalDataByKey(key);
            _logger.Debug("Чтение external data. OrderId: {OrderId}, Key: {Key}, Value: {Value}", 
                order.Id, key, value);
            return value;
        }
    }
}
