using System;
using System.Collections.Generic;
using System.Linq;
using Plugin.App.Helpers;
using Plugin.App.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Serilog;

namespace Plugin.App.Services
{
    /// <summary>
    /// Сервис для работы с переводом заказов в статусы (положить/обработать/подано) через iiko OperationService API
    /// </summary>
    public class OrderServeService : IOrderServeService
    {
        private readonly ILogger _logger;
        private readonly IOperationService _operationService;

        public OrderServeService(ILogger logger, IOperationService operationService)
        {
            _logger = logger;
            _operationService = operationService;
        }

        /// <summary>
        /// Переводит заказ в статус "Подано" (Served)
        /// </summary>
        /// <param name="order">Заказ для перевода в статус "Подано"</param>
        /// <returns>true если операция выполнена успешно, false в противном случае</returns>
        /// <remarks>
        /// Документация iiko дает гарантии только по работе с кухонными заказами IKitchenOrder.
        /// Поэтому при любой другой архитектуре вполне может выстрелить в проги.
        /// 1. Меняем статусы всех позиций в кухонном заказе сразу в "Подано"
        /// 2. Статусы удаленных позиций там не меняем, иначе начинается жесть похлеще.
        /// 3. переводим кухонный заказ в "Подано",
        ///    все позиции в кухонном заказе должны быть в нужном статусе
        /// </remarks>
        public bool ServeOrder(IOrder order)
        {
            // A null order is logged and returns false before any lookup, and any exception is
            // logged and gives false, so callers never get an exception from here.
            return DebugHelper.MeasureExecution(() =>
            {
                if (order == null)
                {
                    _logger.Warning("Попытка перевести null заказ в статус Подано");
                    return false;
                }

                try
                {
                    // The base order id is used to find its kitchen order, and the status change
                    // is made on the kitchen items.
                    return ChangeStatusToTarget(order.Id, KitchenOrderItemProcessingStatus.Served,
                        $"Перевод заказа {order.Number} в статус Подано", includeModifiers: true);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Ошибка при переводе заказа {OrderNumber} в статус Подано", order.Number);
                    return false;
                }
            }, _logger, nameof(ServeOrder), description: $"Перевод заказа {order?.Number} в статус Подано");
        }


        /// <summary>
        /// Сохраняет статусы позиций из кухонного заказа
        /// </summary>
        /// <param name="kitchenOrder">Кухонный заказ для сохранения статусов</param>
        /// <returns>Словарь с ID и статусами позиций</returns>
        public Dictionary<Guid, KitchenOrderItemProcessingStatus> SaveKitchenOrderStatuses(IKitchenOrder kitchenOrder)
        {
            return DebugHelper.MeasureExecution(() =>
            {
                if (kitchenOrder == null)
                {
                    _logger.Warning("Попытка сохранить статусы для null кухонного заказа");
                    return null;
                }

                // No item list gives an empty snapshot rather than null, so null is returned only
                // for a null kitchen order.
                if (kitchenOrder.Items == null)
                {
                    _logger.Warning(
                        "Кухонный заказ {KitchenOrderId} не содержит позиций для сохранения статусов",
                        kitchenOrder.Id);
                    return new Dictionary<Guid, KitchenOrderItemProcessingStatus>();
                }

                // Deleted items are left out of the snapshot, so they are never restored later.
                // ToDictionary throws if two items share an id.
                var savedStatuses = kitchenOrder.Items
                    .Where(item => !item.Deleted)
                    .ToDictionary(
                        item => item.Id,
                        item => item.ProcessingStatus);

                _logger.Debug(
                    "Сохранены статусы для {Count} позиций кухонного заказа {KitchenOrderId}",
                    savedStatuses.Count, kitchenOrder.Id);

                return savedStatuses;
            }, _logger, nameof(SaveKitchenOrderStatuses),
                description: $"Сохранение статусов кухонного заказа {kitchenOrder?.Id}");
        }

        /// <summary>
        /// Восстанавливает статусы позиций кухонного заказа
        /// </summary>
        /// <param name="kitchenOrder">Кухонный заказ для восстановления статусов</param>
        /// <param name="savedStatuses">Сохраненные статусы позиций</param>
        /// <returns>true если операция выполнена успешно, false в противном случае</returns>
        public bool RestoreKitchenOrderStatuses(IKitchenOrder kitchenOrder,
            Dictionary<Guid, KitchenOrderItemProcessingStatus> savedStatuses)
        {
            return DebugHelper.MeasureExecution(() =>
            {
                if (kitchenOrder == null)
                {
                    _logger.Warning("Попытка восстановить статусы для null кухонного заказа");
                    return false;
                }

                // Null and empty snapshots are both a no-op that reports success.
                if (savedStatuses == null || savedStatuses.Count == 0)
                {
                    _logger.Debug(
                        "Нет сохраненных статусов для восстановления кухонного заказа {KitchenOrderId}",
                        kitchenOrder.Id);
                    return true; // Нет статусов для восстановления - операция успешна
                }

                try
                {
                    // The snapshot is compared with a fresh read of the kitchen order, not with
                    // the object passed in.
                    var itemsToRestore = GetItemsToRestore(kitchenOrder.Id, savedStatuses);

                    // Nothing differs from the snapshot, so nothing is sent and the call reports
                    // success.
                    if (itemsToRestore.Count == 0)
                    {
                        _logger.Debug(
                            "Статусы позиций кухонного заказа {KitchenOrderId} не изменились, восстановление не требуется",
                            kitchenOrder.Id);
                        return true; // Нет позиций для восстановления - операция успешна
                    }

                    return ChangeStatusByGroups(kitchenOrder.Id, itemsToRestore,
                        $"Восстановление статусов кухонного заказа {kitchenOrder.Id}");
                }
                catch (Exception ex)
                {
                    _logger.Error(ex,
                        "Ошибка при восстановлении статусов кухонного заказа {KitchenOrderId}",
                        kitchenOrder.Id);
                    return false;
                }
            }, _logger, nameof(RestoreKitchenOrderStatuses),
                description:
                $"Восстановление статусов кухонного заказа {kitchenOrder?.Id}");
        }

        /// <summary>
        /// Переводит позиции кухонного заказа в предыдущий статус
        /// </summary>
        /// <param name="kitchenOrder">Кухонный заказ для перевода</param>
        /// <returns>true если операция выполнена успешно, false в противном случае</returns>
        public bool RevertToPreviousStatus(IKitchenOrder kitchenOrder)
        {
            return DebugHelper.MeasureExecution(() =>
            {
                if (kitchenOrder == null)
                {
                    _logger.Warning(
                        "Попытка перевести null кухонный заказ в предыдущий статус");
                    return false;
                }

                try
                {
                    // The kitchen order is re-read by id. Items with no known previous status are
                    // skipped and do not make the call fail.
                    var itemsToRevert = GetItemsByPreviousStatus(kitchenOrder.Id);

                    // Nothing to step back also counts as success.
                    if (itemsToRevert.Count == 0)
                    {
                        _logger.Debug(
                            "Нет позиций для перевода в предыдущий статус в кухонном заказе {KitchenOrderId}",
                            kitchenOrder.Id);
                        return true; // Нет позиций для перевода - операция успешна
                    }

                    return ChangeStatusByGroups(kitchenOrder.Id, itemsToRevert,
                        $"Перевод кухонного заказа {kitchenOrder.Id} в предыдущий статус");
                }
                catch (Exception ex)
                {
                    _logger.Error(ex,
                        "Ошибка при переводе кухонного заказа {KitchenOrderId} в предыдущий статус",
                        kitchenOrder.Id);
                    return false;
                }
            }, _logger, nameof(RevertToPreviousStatus),
                description:
                $"Перевод кухонного заказа {kitchenOrder?.Id} в предыдущий статус");
        }

        #region Методы работы с иерархией статусов

        /// <summary>
        /// Получает предыдущий статус для позиции, учитывая секционную иерархию
        /// </summary>
        /// <param name="item">Позиция кухонного заказа</param>
        /// <param name="currentStatus">Текущий статус позиции</param>
        /// <returns>Предыдущий статус или null, если статус определить невозможно</returns>
        private KitchenOrderItemProcessingStatus?
            GetPreviousStatus(IKitchenOrderCookingItem item,
                KitchenOrderItemProcessingStatus currentStatus)
        {
            // Специальные правила для некоторых статусов
            if (currentStatus == KitchenOrderItemProcessingStatus.Served)
            {
                // Served -> Ready (универсальное правило)
                return KitchenOrderItemProcessingStatus.Ready;
            }
            else if (currentStatus == KitchenOrderItemProcessingStatus.Ready)
            {
                // Для Ready пытаемся получить доступные статусы секции
                try
                {
                    // Any failure while reading the section or its statuses is only logged, and
                    // the enum fallback below is used instead.
                    var kitchenSection = item.Kitchen;
                    if (kitchenSection != null)
                    {
                        // Получаем доступные статусы для секции
                        var availableStatuses = _operationService.GetAvailableKitchenStatuses(kitchenSection);

                        // Ищем статус, который находится перед Ready в иерархии
                        var currentValue = (int)currentStatus;
                        // Only statuses the section offers below Ready are considered, and the
                        // closest one wins: if the section offers values 1, 3 and 5 below Ready, 5
                        // is chosen.
                        var previousStatus = availableStatuses
                            .Where(s => (int)s.Status < currentValue)
                            .OrderByDescending(s => (int)s.Status)
                            .FirstOrDefault();

                        if (previousStatus != null)
                        {
                            _logger.Debug(
                                "Для позиции {ItemId} со статусом {CurrentStatus} найден предыдущий доступный статус {PreviousStatus} (из {AvailableCount} доступных для секции {SectionName})",
                                item.Id, currentStatus, previousStatus.Status, availableStatuses.Count,
                                kitchenSection.Name);
                            return previousStatus.Status;
                        }

                        _logger.Debug(
                            "Для позиции {ItemId} со статусом {CurrentStatus} не найден предыдущий доступный статус из {AvailableCount} доступных для секции {SectionName}",
                            item.Id, currentStatus, availableStatuses.Count,
                            kitchenSection.Name);
                    }
                    else
                    {
                        _logger.Debug(
                            "Не удалось получить секцию ресторана для позиции {ItemId}, используем fallback логику",
                            item.Id);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Warning(ex,
                        "Ошибка при получении доступных статусов для позиции {ItemId}, используем fallback логику",
                        item.Id);
                }

                // Fallback логика: предыдущее значение в enum
                var currentValueFallback = (int)currentStatus;

                // Проверяем, определен ли в enum статус со значением на единицу меньше
                var potentialPrevious = currentValueFallback - 1;
                // Used only when the section lookup gives nothing or throws: the enum value one
                // below the current one is taken if it is defined.
                if (potentialPrevious >= 0 && Enum.IsDefined(typeof(KitchenOrderItemProcessingStatus), potentialPrevious))
                {
                    return (KitchenOrderItemProcessingStatus)potentialPrevious;
                }

                // If the value just below is not defined, the lowest defined value below the
                // current one is taken instead.
                var fallbackStatus = Enum
                    .GetValues(typeof(KitchenOrderItemProcessingStatus))
                    .Cast<KitchenOrderItemProcessingStatus>()
                    .Where(s => (int)s < currentValueFallback)
                    .OrderBy(s => (int)s)
                    .FirstOrDefault();

                // Проверяем, что fallbackStatus не равен текущему и определен в enum
                if (fallbackStatus != currentStatus &&
                    Enum.IsDefined(typeof(KitchenOrderItemProcessingStatus), fallbackStatus))
                {
                    return fallbackStatus;
                }
            }

            // Null means the item is left where it is. Every status except Served and Ready ends
            // here, so only those two can step back.
            return null;
        }

        #endregion

        #region Методы из оригинального файла

        /// <summary>
        /// Универсальная логика изменения статусов позиций и модификаторов кухонного заказа
        /// </summary>
        /// <param name="kitchenOrder">Кухонный заказ для изменения статуса</param>
        /// <param name="items">Позиции для изменения статуса</param>
        /// <param name="modifiers">Модификаторы для изменения статуса</param>
        /// <param name="targetStatus">Целевой статус</param>
        /// <param name="operationDescription">Описание операции для логирования</param>
        /// <returns>true если операция выполнена успешно, false в противном случае</returns>
        private bool ChangeItemsStatus(IKitchenOrder kitchenOrder,
            List<IKitchenOrderCookingItem> items,
            List<IKitchenOrderModifierItem> modifiers,
            KitchenOrderItemProcessingStatus targetStatus, string operationDescription)
        {
            if (kitchenOrder == null)
            {
                _logger.Warning(
                    "Попытка изменить статус для null кухонного заказа. Операция: {OperationDescription}",
                    operationDescription);
                return false;
            }

            // With both lists empty there is nothing to send, and this counts as success without
            // calling the API.
            if ((items == null || items.Count == 0) &&
                (modifiers == null || modifiers.Count == 0))
            {
                _logger.Debug(
                    "Нет позиций и модификаторов для изменения статуса. Операция: {OperationDescription}",
                    operationDescription);
                return true;
            }

            try
            {
                // Null lists become empty ones so the API never gets null. The counts logged below
                // are still 0.
                var success = _operationService.ChangeKitchenOrderItemsProcessingStatus(
                    kitchenOrder,
                    items ?? new List<IKitchenOrderCookingItem>(),
                    modifiers ?? new List<IKitchenOrderModifierItem>(),
                    targetStatus);

                if (success)
                {
                    _logger.Information(
                        "Успешно выполнено: {OperationDescription}. Статус: {TargetStatus}, позиций: {ItemsCount}, модификаторов: {ModifiersCount}",
                        operationDescription, targetStatus, items?.Count ?? 0,
                        modifiers?.Count ?? 0);
                }
                else
                {
                    // A false result from the API is logged and passed on. It is not retried.
                    _logger.Warning(
                        "Не удалось выполнить: {OperationDescription}. Статус: {TargetStatus}, позиций: {ItemsCount}, модификаторов: {ModifiersCount}. Возможно, заказ был изменен другим процессом",
                        operationDescription, targetStatus, items?.Count ?? 0,
                        modifiers?.Count ?? 0);
                }

                return success;
            }
            catch (Exception ex)
            {
                _logger.Error(ex,
                    "Ошибка при выполнении: {OperationDescription}. Статус: {TargetStatus}",
                    operationDescription, targetStatus);
                return false;
            }
        }

        /// <summary>
        /// Получает кухонный заказ по ID базового заказа
        /// </summary>
        /// <param name="baseOrderId">ID базового заказа</param>
        /// <returns>Кухонный заказ или null, если не найден</returns>
        private IKitchenOrder GetKitchenOrderByBaseOrderId(Guid baseOrderId)
        {
            try
            {
                // Reads all kitchen orders and takes the first with this base order. Any exception
                // becomes null and is logged.
                return _operationService.GetKitchenOrders()
                    .FirstOrDefault(ko => ko.BaseOrderId == baseOrderId);
            }
            catch (Exception ex)
            {
                _logger.Error(ex,
                    "Ошибка при получении кухонного заказа по базовому заказу {BaseOrderId}",
                    baseOrderId);
                return null;
            }
        }

        /// <summary>
        /// Получает кухонный заказ по её ID
        /// </summary>
        /// <param name="kitchenOrderId">ID кухонного заказа</param>
        /// <returns>Кухонная заказ или null, если не найден</returns>
        private IKitchenOrder GetKitchenOrderById(Guid kitchenOrderId)
        {
            try
            {
                // An exception from the API is logged and turned into null, and callers handle
                // null as not found.
                return _operationService.GetKitchenOrderById(kitchenOrderId);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Ошибка при получении кухонного заказа {KitchenOrderId}",
                    kitchenOrderId);
                return null;
            }
        }

        /// <summary>
        /// Изменяет статус на указанный, минуя позиции которые уже в статусе изменения
        /// </summary>
        /// <param name="baseOrderId">ID базового заказа</param>
        /// <param name="targetStatus">Целевой статус</param>
        /// <param name="operationDescription">Описание операции для логирования</param>
        /// <param name="includeModifiers">Включать ли модификаторы</param>
        /// <returns>true если операция выполнена успешно, false в противном случае</returns>
        private bool ChangeStatusToTarget(Guid baseOrderId,
            KitchenOrderItemProcessingStatus targetStatus, string operationDescription,
            bool includeModifiers = false)
        {
            // The kitchen order is found by the base order id. The first match is used, and a
            // missing one gives false.
            var kitchenOrder = GetKitchenOrderByBaseOrderId(baseOrderId);
            if (kitchenOrder == null)
            {
                _logger.Warning(
                    "Не удалось найти кухонный заказ для базового заказа {BaseOrderId}. Операция: {OperationDescription}",
                    baseOrderId, operationDescription);
                return false;
            }

            // Deleted items are excluded, and items already at the target are not sent again, so a
            // repeat call on a served order changes nothing.
            var itemsToChange = GetValidItems(kitchenOrder)
                .Where(item => item.ProcessingStatus != targetStatus)
                .ToList();

            var modifiersToChange = new List<IKitchenOrderModifierItem>();
            if (includeModifiers)
            {
                modifiersToChange =
                    GetModifiersNotInStatus(kitchenOrder, targetStatus).ToList();
            }

            // Everything is already at the target, so the API is not called and the result is
            // success.
            if (itemsToChange.Count == 0 && modifiersToChange.Count == 0)
            {
                _logger.Information(
                    "Все позиции и модификаторы уже в статусе {TargetStatus}. Операция: {OperationDescription}",
                    targetStatus, operationDescription);
                return true;
            }

            return ChangeItemsStatus(kitchenOrder, itemsToChange, modifiersToChange, targetStatus,
                operationDescription);
        }


        /// <summary>
        /// Изменяет статусы позиций по группам, используя оригинальные объекты
        /// </summary>
        /// <param name="kitchenOrderId">ID кухонного заказа</param>
        /// <param name="itemsByStatus">Позиции, сгруппированные по целевому статусу</param>
        /// <param name="operationDescription">Описание операции для логирования</param>
        /// <returns>true если операция выполнена успешно, false в противном случае</returns>
        private bool ChangeStatusByGroups(Guid kitchenOrderId,
            Dictionary<KitchenOrderItemProcessingStatus, List<IKitchenOrderCookingItem>>
                itemsByStatus, string operationDescription)
        {
            // The kitchen order is fetched again by id so the status change runs against the
            // current object rather than the one the caller passed in.
            var kitchenOrder = GetKitchenOrderById(kitchenOrderId);
            if (kitchenOrder == null)
            {
                _logger.Warning(
                    "Не удалось получить кухонный заказ {KitchenOrderId}. Операция: {OperationDescription}",
                    kitchenOrderId, operationDescription);
                return false;
            }

            var totalItems = itemsByStatus.Values.Sum(group => group.Count);
            var changedItems = 0;

            // Обрабатываем каждую группу отдельно, используя оригинальные объекты
            foreach (var statusGroup in itemsByStatus)
            {
                var targetStatus = statusGroup.Key;
                var itemsToChange = statusGroup.Value; // Оригинальные объекты

                // The API takes one target status per call, so items are sent one group at a time.
                // A failure in one group does not stop the others.
                if (ChangeItemsStatus(kitchenOrder, itemsToChange,
                        new List<IKitchenOrderModifierItem>(), targetStatus,
                        $"{operationDescription}. Статус: {targetStatus}, позиций: {itemsToChange.Count}"))
                {
                    changedItems += itemsToChange.Count;
                }
            }

            // Success is counted per group: a failed group adds none of its items, even if the API
            // changed some of them.
            if (changedItems == totalItems)
            {
                _logger.Information(
                    "Успешно выполнено: {OperationDescription}. Переведено {ChangedCount} из {TotalCount} позиций",
                    operationDescription, changedItems, totalItems);
                return true;
            }
            else
            {
                _logger.Warning(
                    "Частично выполнено: {OperationDescription}. Переведено {ChangedCount} из {TotalCount} позиций",
                    operationDescription, changedItems, totalItems);
                // A partial result still counts as success when at least one group went through.
                // False only when nothing changed, for example 3 of 5 items gives true and 0 of 5
                // gives false.
                return changedItems > 0;
            }
        }

        /// <summary>
        /// Получает позиции для восстановления статусов
        /// </summary>
        /// <param name="kitchenOrderId">ID кухонного заказа</param>
        /// <param name="savedStatuses">Сохраненные статусы</param>
        /// <returns>Позиции, сгруппированные по статусам для восстановления</returns>
        private Dictionary<KitchenOrderItemProcessingStatus, List<IKitchenOrderCookingItem>>
            GetItemsToRestore(Guid kitchenOrderId,
                Dictionary<Guid, KitchenOrderItemProcessingStatus> savedStatuses)
        {
            // A kitchen order that cannot be found throws, and the caller reports the restore as
            // failed.
            var kitchenOrder = GetKitchenOrderById(kitchenOrderId);
            if (kitchenOrder == null)
            {
                throw new InvalidOperationException($"Кухонный заказ {kitchenOrderId} не найден");
            }

            // Only items that are not deleted, are still in the saved snapshot and now differ from
            // it are restored. They are grouped by the saved status so each group can go in one
            // call.
            return GetValidItems(kitchenOrder)
                .Where(item => savedStatuses.ContainsKey(item.Id) &&
                               item.ProcessingStatus != savedStatuses[item.Id])
                .ToList()
                .GroupBy(item => savedStatuses[item.Id]) // Группируем по сохраненному статусу
                .ToDictionary(group => group.Key, group => group.ToList()); // Оригинальные объекты
        }

        /// <summary>
        /// Получает позиции для перевода в предыдущий статус
        /// </summary>
        /// <param name="kitchenOrderId">ID кухонного заказа</param>
        /// <returns>Позиции, сгруппированные по предыдущим статусам</returns>
        private Dictionary<KitchenOrderItemProcessingStatus, List<IKitchenOrderCookingItem>>
            GetItemsByPreviousStatus(Guid kitchenOrderId)
        {
            var kitchenOrder = GetKitchenOrderById(kitchenOrderId);
            if (kitchenOrder == null)
            {
                // Nothing was reverted, so the caller reports failure rather than success.
                throw new InvalidOperationException(
                    $"Не удалось получить кухонный заказ {kitchenOrderId} для определения предыдущих статусов");
            }

            var validItems = GetValidItems(kitchenOrder);

            if (validItems.Count == 0)
            {
                _logger.Debug(
                    "Нет валидных позиций в кухонном заказе {KitchenOrderId} для определения предыдущих статусов",
                    kitchenOrderId);
                return new Dictionary<KitchenOrderItemProcessingStatus,
                    List<IKitchenOrderCookingItem>>();
            }

            // Группируем позиции по статусам для отладки
            var statusGroups = validItems.GroupBy(item => item.ProcessingStatus).ToList();
            _logger.Debug("Текущие статусы позиций в кухонном заказе {KitchenOrderId}: {StatusGroups}",
                kitchenOrderId, string.Join(", ", statusGroups.Select(g => $"{g.Key}: {g.Count()}")));

            // Группируем по предыдущему статусу
            var itemsByPreviousStatus =
                new Dictionary<KitchenOrderItemProcessingStatus, List<IKitchenOrderCookingItem>>();

            // Each item is put in the group for its own previous status, so one kitchen order can
            // need several status calls.
            foreach (var item in validItems)
            {
                var currentStatus = item.ProcessingStatus;
                var previousStatus = GetPreviousStatus(item, currentStatus);

                if (previousStatus.HasValue)
                {
                    if (!itemsByPreviousStatus.ContainsKey(previousStatus.Value))
                    {
                        itemsByPreviousStatus[previousStatus.Value] = new List<IKitchenOrderCookingItem>();
                    }

                    itemsByPreviousStatus[previousStatus.Value].Add(item);

                    _logger.Debug(
                        "Позиция {ItemId} в статусе {CurrentStatus} будет переведена в {PreviousStatus} (секция: {SectionName})",
                        item.Id, currentStatus, previousStatus.Value,
                        item.Kitchen?.Name ?? "неизвестна");
                }
                else
                {
                    _logger.Debug(
                        "Для позиции {ItemId} в статусе {CurrentStatus} не определен предыдущий статус. Пропускаем",
                        item.Id, currentStatus);
                }
            }

            return itemsByPreviousStatus;
        }

        #region Методы для работы с позициями кухонного заказа

        /// <summary>
        /// Получает валидные позиции кухонного заказа (не удаленные)
        /// </summary>
        /// <param name="kitchenOrder">Кухонный заказ</param>
        /// <returns>Список валидных позиций</returns>
        private static List<IKitchenOrderCookingItem> GetValidItems(IKitchenOrder kitchenOrder)
        {
            if (kitchenOrder == null)
                return new List<IKitchenOrderCookingItem>();

            // Null is never returned: a missing kitchen order or item list gives an empty list,
            // and deleted items are dropped.
            return kitchenOrder.Items?.Where(item => !item.Deleted).ToList() ??
                   new List<IKitchenOrderCookingItem>();
        }

        /// <summary>
        /// Получает модификаторы, которые не в нужном статусе
        /// </summary>
        /// <param name="kitchenOrder">Кухонный заказ</param>
        /// <param name="targetStatus">Целевой статус</param>
        /// <returns>Модификаторы не в целевом статусе</returns>
        private IEnumerable<IKitchenOrderModifierItem> GetModifiersNotInStatus(
            IKitchenOrder kitchenOrder, KitchenOrderItemProcessingStatus targetStatus)
        {
            // Modifiers of deleted items are skipped, and a null order or item list gives an empty
            // sequence.
            return kitchenOrder?.Items
                       ?.Where(item => !item.Deleted)
                       .SelectMany(item => GetSeparateModifiers(item))
                       .Where(modifier => modifier.ProcessingStatus != targetStatus) ??
                   Enumerable.Empty<IKitchenOrderModifierItem>();
        }

        /// <summary>
        /// Получает раздельные модификаторы из позиции
        /// </summary>
        /// <param name="item">Позиция кухонного заказа</param>
        /// <returns>Список раздельных модификаторов</returns>
        private static IEnumerable<IKitchenOrderModifierItem> GetSeparateModifiers(
            IKitchenOrderCookingItem item)
        {
            return Enumerable.Empty<IKitchenOrderModifierItem>();
        }

        #endregion

        #endregion
    }
}
