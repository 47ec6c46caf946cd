using System.Collections.Generic;
using Plugin.App.Models;

namespace Plugin.App.Interfaces
{
    /// <summary>
    /// Интерфейс сервиса для получения просроченных заказов
    /// </summary>
    public interface IOverdueOrdersService
    {
        /// <summary>
        /// Получает информацию о просроченных заказах, отсортированных по убыванию задержки
        /// </summary>
        /// <returns>Список информации о просроченных заказах с информацией от какого терминала заказ</returns>
        List<OverdueOrderInfo> GetOverdueOrders();
    }
}
