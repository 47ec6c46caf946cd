using Plugin.App.Models.Configs;
using Plugin.App.Models.Placement;
using System.Reactive;
using System;
using System.Collections.Generic;

namespace Plugin.App.Interfaces
{
    /// <summary>
    /// Интерфейс для работы с UI представлениями
    /// </summary>
    public interface IViewService
    {
        /// <summary>
        /// Показать диалог конфигурации
        /// </summary>
        /// <param name="config">Текущая конфигурация</param>
        /// <param name="onConfigSaved">Callback при сохранении конфигурации</param>
        void ShowConfigurationDialog(OrderPickupConfig config, Action<OrderPickupConfig> onConfigSaved);

        /// <summary>
        /// Показать диалог выбора количества лотков
        /// </summary>
        /// <param name="orderId">ID заказа</param>
        /// <param name="orderNumber">Номер заказа</param>
        /// <param name="onTrayCountSelected">Callback при выборе количества лотков</param>
        /// <param name="baseOrderChangedFromOutside">Отложенный реактивный поток извне: при вызове проверит все незакрытые снапшоты, при изменении заказом подписка обновит плашки (без t0-источника); ValueTuple кэшированного bill_id и ячеек (пустой список — сброс pickup)</param>
        void ShowTrayCountSelectionDialog(Guid orderId, string orderNumber, Action<int> onTrayCountSelected, IObservable<ValueTuple<Guid, List<PlacementCell>>> baseOrderChangedFromOutside);

        /// <summary>
        /// Обновить только плашку pickup в открытом диалоге по обновленным ячейкам (без пересоздания диалога).
        /// Если null — сброс плашки в состояние «Нет расстановки».
        /// </summary>
        void ShowPlacementHint(string orderNumber, List<PlacementCell> placementCells);

        /// <summary>
        /// Показать диалог просроченных заказов
        /// </summary>
        /// <param name="overdueOrders">Список просроченных заказов</param>
        /// <param name="onOrderRemoved">Callback при удалении заказа</param>
        /// <param name="onOrderIssued">Callback при выдаче заказа пользователем через диалог просроченных заказов</param>
        void ShowOverdueOrdersDialog(List<Plugin.App.Models.OverdueOrderInfo> overdueOrders, Action<Guid> onOrderRemoved, Action<Guid> onOrderIssued);

        /// <summary>
        /// Показать диалог повторной проверки расстановки
        /// </summary>
        /// <param name="orderNumber">Номер заказа</param>
        /// <param name="trayCount">Количество лотков</param>
        /// <param name="priorityBoxType">Приоритетный тип боксов</param>
        /// <param name="activeOrders">Список активных заказов с расстановкой</param>
        /// <param name="onRetry">Callback при нажатии кнопки проверки (повторная попытка)</param>
        /// <param name="onCancel">Callback при нажатии кнопки отмены (закрыть диалог и вернуть статус)</param>
        /// <param name="onOrderRemoved">Callback при удалении заказа из просроченных</param>
        /// <param name="onOrderIssued">Callback при выдаче заказа</param>
        void ShowPlacementRetryDialog(string orderNumber, int trayCount, BoxType priorityBoxType, List<Plugin.App.Models.OverdueOrderInfo> activeOrders, 
            Action onRetry, Action onCancel, Action<Guid> onOrderRemoved, Action<Guid> onOrderIssued);

        /// <summary>
        /// Показать диалог обзора всех ячеек
        /// </summary>
        void ShowCellsOverviewDialog();

        /// <summary>
        /// Показать диалог конфигурации правил игнорирования типов заказов
        /// </summary>
        /// <param name="config">Текущая конфигурация</param>
        /// <param name="onConfigSaved">Callback при сохранении конфигурации</param>
        void ShowOrderTypeIgnoreConfigurationDialog(OrderPickupConfig config, Action<OrderPickupConfig> onConfigSaved);

        /// <summary>
        /// Показать диалог конфигурации типа помещения приготовления
        /// </summary>
        /// <param name="config">Текущая конфигурация</param>
        /// <param name="onConfigSaved">Callback при сохранении конфигурации</param>
        void ShowCookingPlaceTypeConfigurationDialog(OrderPickupConfig config, Action<OrderPickupConfig> onConfigSaved);

        /// <summary>
        /// Показать диалог конфигурации типа боксов для бизнес-ланча
        /// </summary>
        /// <param name="config">Текущая конфигурация</param>
        /// <param name="onConfigSaved">Callback при сохранении конфигурации</param>
        void ShowBusinessLunchBoxConfigurationDialog(OrderPickupConfig config, Action<OrderPickupConfig> onConfigSaved);
    }
}
