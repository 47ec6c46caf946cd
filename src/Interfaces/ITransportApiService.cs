using System.Collections.Generic;
using System.Threading.Tasks;
using Plugin.App.Models.Placement;

namespace Plugin.App.Interfaces
{
    /// <summary>
    /// All calls are async and report failure through the returned bool or dictionary, so callers
    /// must check the result rather than expect an exception.
    /// </summary>
    public interface ITransportApiService
    {
        /// <summary>
        /// Записать расстановку заказа в backend API (book_number_list).
        /// </summary>
        Task<bool> WritePlacementDataAsync(string orderExternalId, List<PlacementCell> placementCells);

        /// <summary>
        /// Запросить статусы выдачи через backend API (served_orders).
        /// </summary>
        Task<Dictionary<string, bool>> CheckServedStatusAsync(List<string> orderExternalIds, List<string> sourceKeys);

        /// <summary>
        /// Записать флаг utilized в backend API (utilized_order_numbers).
        /// </summary>
        Task<bool> WriteUtilizedFlagAsync(string orderExternalId);
    }
}
