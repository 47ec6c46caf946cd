using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Interfaces
{
    /// <summary>
    /// Сервис проверки заказов EFood Direct: нужно различать
    /// "уже обработан" (есть маркер) и "еще не обработан".
    /// </summary>
    public interface IEfoodServedExternalDataService
    {
        /// <summary>
        /// Проверяет, что заказ обработан/обслужен через плагин.
        /// </summary>
        bool IsServed(IOrder order);

        /// <summary>
        /// Проверяет наличие маркера в external data заказа.
        /// </summary>
        bool HasServedMarker(IOrder order);
    }
}
