using System.Collections.Generic;
using Plugin.App.Models.Placement;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Interfaces
{
    /// <summary>
    /// Интерфейс для чтения и записи данных о расстановке заказа через унифицированный контракт.
    /// Упрощенная версия: работает только с placement_cells (списком номеров расстановки).
    /// </summary>
    public interface IPlacementExternalDataService
    {
        /// <summary>
        /// Читает данные о расстановке из заказа браузера через унифицированный контракт.
        /// </summary>
        /// <param name="order">Заказ браузера</param>
        /// <returns>Унифицированный контракт расстановки или null</returns>
        PlacementContract ReadPlacementData(IOrder order);

        /// <summary>
        /// Записывает данные о расстановке в заказ браузера через унифицированный контракт.
        /// </summary>
        /// <param name="order">Заказ браузера</param>
        /// <param name="placementCells">Список номеров расстановки для записи</param>
        /// <returns>true если запись успешна, false в случае ошибки</returns>
        bool WritePlacementData(IOrder order, List<PlacementCell> placementCells);

        /// <summary>
        /// Проверяет, есть ли данные о расстановке в заказе.
        /// </summary>
        /// <param name="order">Заказ браузера</param>
        /// <returns>true если данные есть, false в противном случае</returns>
        bool HasPlacementData(IOrder order);
    }
}
