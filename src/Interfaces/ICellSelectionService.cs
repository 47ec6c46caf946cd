using System.Collections.Generic;
using Plugin.App.Models.Placement;
using Plugin.App.Models.Configs;

namespace Plugin.App.Interfaces
{
    /// <summary>
    /// Сервис выбора оптимальных ячеек размещения для витрины блюд
    /// на основе доступных контейнеров в статической схеме размещения.
    /// </summary>
    public interface ICellSelectionService
    {
        /// <summary>
        /// Находит оптимальные ячейки для размещения витрины.
        /// </summary>
        /// <param name="trayCount">Количество витрин для размещения</param>
        /// <param name="priorityBoxType">Приоритетный тип контейнера</param>
        /// <returns>Список ячеек с доступными контейнерами</returns>
        List<PlacementCell> FindOptimalCells(int trayCount, BoxType priorityBoxType);
    }
}
