/*
 * Contract for placement cells: listing all cells, computing the free set and getting or setting a
 * stored one, and keeping an occupancy cache. That cache can be patched per cell or per base
 * order, fully warmed, invalidated and reloaded, or refreshed from an order or a kitchen order.
 */
using System;
using System.Collections.Generic;
using Plugin.App.Models.Placement;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Interfaces
{
    public interface IFreeCellsService
    {
        List<PlacementCell> GetAllCells();
        List<PlacementCell> CalculateFreeCells();
        /// <summary>
        /// Keys each occupied cell to a list of strings for debugging.
        /// </summary>
        Dictionary<PlacementCell, List<string>> GetOccupiedCellsDebugInfo();
        /// <summary>
        /// The head and tail variants take an already computed free list and an anchor cell as
        /// input.
        /// </summary>
        List<PlacementCell> GetFreeHeadCells(List<PlacementCell> freeCells, PlacementCell anchorCell);
        List<PlacementCell> GetFreeTailCells(List<PlacementCell> freeCells, PlacementCell anchorCell);
        List<PlacementCell> GetFreeCells();
        void SetFreeCells(List<PlacementCell> freeCells);
        /// <summary>
        /// Занятые места по кэшу снимков <c>LivestateData.occupancy</c>, согласованных с <c>CalculationData.cellOccupancyCache</c>.
        /// При пустых данных — как при первом обходе (загрузка и проверка снимков).
        /// </summary>
        List<PlacementCell> GetCachedOccupiedCells();
        void InvalidateCellOccupancyCacheAndReload();
        void PatchOccupancyMarkCellOccupied(PlacementCell cell);
        void PatchOccupancyMarkCellFree(PlacementCell cell);
        void PatchOccupancySetCellsForOrder(Guid baseOrderId, IList<PlacementCell> cells);
        void WarmOccupancyCacheFullSync();
        void RefreshOccupancySnapshotForBaseOrder(IOrder baseOrder);
        void RefreshOccupancySnapshotForKitchenOrder(Resto.Front.Api.Data.Kitchen.IKitchenOrder kitchenOrder, IOrder baseOrder);
    }
}
