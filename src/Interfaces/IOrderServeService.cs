using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Interfaces
{
    /// <summary>
    /// Интерфейс для переключения статусов заказа через UI-кнопки FastKitchen.
    /// Упрощенная логика: два состояния (В режиме ожидания <-> Готов), историческая цепочка не сохраняется.
    /// </summary>
    public interface IOrderServeService
    {
        /// <summary>
        /// Переключает статус заказа через UI-кнопки FastKitchen:
        /// - В режиме ожидания -> Готов
        /// - Готов -> В режиме ожидания
        /// </summary>
        /// <param name="order">Заказ для выдачи</param>
        /// <returns>true если статус успешно изменен, false если заказ не найден в KitchenOrders или уже имеет целевой статус</returns>
        bool ServeOrder(IOrder order);

        /// <summary>
        /// Сохраняет текущие статусы всех позиций KitchenOrder перед печатью.
        /// Позволяет восстановить статусы после печати, так как печать форсирует приготовление.
        /// </summary>
        /// <param name="kitchenOrder">Kitchen Order для сохранения статусов</param>
        /// <returns>Словарь: ItemIdentity (Guid) -> KitchenOrderItemProcessingStatus (оригинальный статус)</returns>
        Dictionary<Guid, KitchenOrderItemProcessingStatus> SaveKitchenOrderStatuses(IKitchenOrder kitchenOrder);

        /// <summary>
        /// Восстанавливает статусы KitchenOrder из сохраненного словаря.
        /// Используется после печати для отката статусов, которые были изменены принудительным приготовлением.
        /// </summary>
        /// <param name="kitchenOrder">Kitchen Order для восстановления статусов</param>
        /// <param name="savedStatuses">Словарь сохраненных статусов (ItemIdentity -> Status)</param>
        /// <returns>true если восстановление успешно, false в случае ошибки</returns>
        bool RestoreKitchenOrderStatuses(IKitchenOrder kitchenOrder, Dictionary<Guid, KitchenOrderItemProcessingStatus> savedStatuses);
        
        /// <summary>
        /// Возвращает статус KitchenOrder в предыдущее состояние (history[1]).
        /// Используется при ошибке печати для отката статуса.
        /// </summary>
        /// <param name="kitchenOrder">Kitchen Order для отката статуса</param>
        /// <returns>true если откат успешен, false в случае ошибки</returns>
        bool RevertToPreviousStatus(IKitchenOrder kitchenOrder);
    }
}
