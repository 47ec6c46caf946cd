using Plugin.App.Models.Placement;
using Resto.Front.Api.Data.Orders;
using System.Collections.Generic;

namespace Plugin.App.Interfaces
{
    /// <summary>
    /// Сервис печати чека расстановки на XPrinter без вывода в UI.
    /// </summary>
    public interface IPlacementCheckPrinterService
    {
        /// <summary>
        /// Проверяет доступность чекового принтера: если недоступен — шлёт предупреждение в IUiService и возвращает false; иначе true.
        /// </summary>
        bool IsPrinterAvailable();

        /// <summary>
        /// Печатает чек расстановки (Printer.ChequePrint, VirtualChequeType.OrderPlacementCheque),
        /// очищая ручной сборщик в UI-потоке через POSProStateService.InvokeUserFunction + Noop.
        /// </summary>
        /// <param name="order">Заказ для печати</param>
        /// <param name="placementCells">Ячейки расстановки для печати</param>
        /// <returns>True если печать успешна, false если принтер недоступен или произошла ошибка</returns>
        bool PrintPlacementCheck(IOrder order, List<PlacementCell> placementCells);
    }
}
