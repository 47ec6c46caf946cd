using System;
using System.Collections.Generic;
using System.Linq;
using Plugin.App.Caches;
using Plugin.App.Comparers;
using Plugin.App.Helpers;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.App.Models.Placement;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Serilog;

namespace Plugin.App.Services
{
    /// <summary>
    /// Gives out pickup cells and tracks which are taken. The grid (boxes 1..BoxCount, cells
    /// 1..CellCountPerBox in each) is read from the configuration on every call; occupancy comes
    /// from <see cref="FreeCellsOccupancyCache"/>. An order holds its cells while it has placement
    /// data and <see cref="OrderOccupancyHelper.IsOrderOccupyingCells"/> is true for it. Safe to
    /// call from several threads.
    /// </summary>
    public class FreeCellsService : IFreeCellsService
    {
        private static readonly PlacementCellEqualityComparer Comparer = new PlacementCellEqualityComparer();

        private readonly ILogger _logger;
        private readonly IOperationService _operationService;
        private readonly IPlacementExternalDataService _placementExternalDataService;
        private readonly RemoteConfigurationService<OrderPickupConfig> _configService;
        private readonly FreeCellsOccupancyCache _cache = new FreeCellsOccupancyCache();
        private readonly object _freeCellsSync = new object();
        private List<PlacementCell> _freeCells;

        public FreeCellsService(
            ILogger logger,
            IOperationService operationService,
            IPlacementExternalDataService placementExternalDataService,
            RemoteConfigurationService<OrderPickupConfig> configService)
        {
            _logger = logger;
            _operationService = operationService;
            _placementExternalDataService = placementExternalDataService;
            _configService = configService;
        }

        /// <summary>
        /// The whole grid from the current configuration, by box and then by cell.
        /// </summary>
        public List<PlacementCell> GetAllCells()
        {
            var config = _configService.Get();
            var cells = new List<PlacementCell>();
            if (config == null)
            {
                return cells;
            }

            for (var cabinet = 1; cabinet <= config.BoxCount; cabinet++)
            {
                for (var num = 1; num <= config.CellCountPerBox; num++)
                {
                    cells.Add(new PlacementCell { CabinetNum = cabinet, Num = num });
                }
            }

            return cells;
        }

        /// <summary>
        /// The grid minus the occupied cells; the result is also stored for <see cref="GetFreeCells"/>.
        /// </summary>
        public List<PlacementCell> CalculateFreeCells()
        {
            var occupied = new HashSet<PlacementCell>(GetCachedOccupiedCells(), Comparer);
            var free = GetAllCells().Where(cell => !occupied.Contains(cell)).ToList();
            SetFreeCells(free);
            return free;
        }

        /// <summary>
        /// Occupied cell → descriptions of the orders holding it.
        /// </summary>
        public Dictionary<PlacementCell, List<string>> GetOccupiedCellsDebugInfo()
        {
            EnsureLoaded();
            return _cache.GetOccupiedCellsDebugInfo();
        }

        /// <summary>
        /// Cells of <paramref name="freeCells"/> before the anchor, by box and then by cell.
        /// </summary>
        public List<PlacementCell> GetFreeHeadCells(List<PlacementCell> freeCells, PlacementCell anchorCell)
        {
            return Sorted(freeCells).Where(cell => anchorCell != null && Compare(cell, anchorCell) < 0).ToList();
        }

        /// <summary>
        /// Cells of <paramref name="freeCells"/> strictly after the anchor, by box and then by cell;
        /// with no anchor, all of them.
        /// </summary>
        public List<PlacementCell> GetFreeTailCells(List<PlacementCell> freeCells, PlacementCell anchorCell)
        {
            return Sorted(freeCells).Where(cell => anchorCell == null || Compare(cell, anchorCell) > 0).ToList();
        }

        /// <summary>
        /// The list last stored by <see cref="CalculateFreeCells"/> or <see cref="SetFreeCells"/>;
        /// computed when none is stored.
        /// </summary>
        public List<PlacementCell> GetFreeCells()
        {
            lock (_freeCellsSync)
            {
                if (_freeCells != null)
                {
                    return _freeCells.ToList();
                }
            }

            return CalculateFreeCells();
        }

        /// <summary>
        /// Replaces the stored free list (a copy is kept).
        /// </summary>
        public void SetFreeCells(List<PlacementCell> freeCells)
        {
            lock (_freeCellsSync)
            {
                _freeCells = freeCells?.ToList();
            }
        }

        /// <summary>
        /// Occupied cells from the cache; an empty (not yet loaded) cache is loaded first.
        /// </summary>
        public List<PlacementCell> GetCachedOccupiedCells()
        {
            EnsureLoaded();
            return _cache.GetOccupiedCells();
        }

        /// <summary>
        /// Clears the cache and loads it again from all kitchen orders.
        /// </summary>
        public void InvalidateCellOccupancyCacheAndReload()
        {
            _cache.Clear();
            WarmOccupancyCacheFullSync();
        }

        public void PatchOccupancyMarkCellOccupied(PlacementCell cell)
        {
            _cache.MarkCellOccupied(cell);
        }

        public void PatchOccupancyMarkCellFree(PlacementCell cell)
        {
            _cache.MarkCellFree(cell);
        }

        /// <summary>
        /// Replaces one order's cells; an empty list releases them.
        /// </summary>
        public void PatchOccupancySetCellsForOrder(Guid baseOrderId, IList<PlacementCell> cells)
        {
            _cache.SetOrderCells(baseOrderId, $"Заказ {baseOrderId}", cells);
        }

        /// <summary>
        /// Rebuilds the cache from all kitchen orders and their base orders. Throws when the host
        /// cannot be read; callers catch.
        /// </summary>
        public void WarmOccupancyCacheFullSync()
        {
            var startVersion = _cache.Version;
            var snapshot = new Dictionary<Guid, KeyValuePair<string, List<PlacementCell>>>();

            var groups = _operationService.GetKitchenOrders()
                .Where(ko => ko != null && ko.BaseOrderId != Guid.Empty)
                .GroupBy(ko => ko.BaseOrderId);

            foreach (var group in groups)
            {
                // Without a base order the rule can only get stricter, so kitchen orders whose
                // items are all served are skipped before the base order is read.
                if (!group.Any(ko => OrderOccupancyHelper.IsOrderOccupyingCells(ko, null)))
                {
                    continue;
                }

                var baseOrder = _operationService.TryGetOrderById(group.Key);
                if (baseOrder == null)
                {
                    continue;
                }

                var cells = GetOccupiedCells(baseOrder, group.ToList());
                if (cells.Count > 0)
                {
                    snapshot[group.Key] = new KeyValuePair<string, List<PlacementCell>>(Describe(baseOrder), cells);
                }
            }

            _cache.Load(snapshot, startVersion);
            _logger.Information("Кэш занятости ячеек загружен: заказов с ячейками {OrderCount}", snapshot.Count);
        }

        /// <summary>
        /// Re-reads the order by id (the given instance may be older than its placement data) and
        /// applies the rule with its kitchen orders.
        /// </summary>
        public void RefreshOccupancySnapshotForBaseOrder(IOrder baseOrder)
        {
            if (baseOrder != null)
            {
                RefreshOccupancySnapshotForKitchenOrder(null, baseOrder);
            }
        }

        /// <summary>
        /// Re-reads the base order by id and applies the rule with the given kitchen order (all items
        /// served releases the cells); other kitchen orders of the same base order, or all of them
        /// when none is given, are taken from the host.
        /// </summary>
        public void RefreshOccupancySnapshotForKitchenOrder(IKitchenOrder kitchenOrder, IOrder baseOrder)
        {
            if (kitchenOrder == null && baseOrder == null)
            {
                return;
            }

            var orderId = baseOrder?.Id ?? kitchenOrder.BaseOrderId;
            var freshOrder = _operationService.TryGetOrderById(orderId);
            if (freshOrder == null)
            {
                _cache.SetOrderCells(orderId, baseOrder != null ? Describe(baseOrder) : $"Заказ {orderId}", null);
                return;
            }

            var kitchenOrders = _operationService.GetKitchenOrders()
                .Where(ko => ko != null && ko.BaseOrderId == orderId && (kitchenOrder == null || ko.Id != kitchenOrder.Id))
                .ToList();
            if (kitchenOrder != null)
            {
                kitchenOrders.Add(kitchenOrder);
            }

            _cache.SetOrderCells(orderId, Describe(freshOrder), GetOccupiedCells(freshOrder, kitchenOrders));
        }

        /// <summary>
        /// Loads the cache when it has not been loaded; a failure is logged and the cache is used
        /// as it is.
        /// </summary>
        private void EnsureLoaded()
        {
            if (_cache.IsLoaded)
            {
                return;
            }

            try
            {
                WarmOccupancyCacheFullSync();
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Не удалось загрузить кэш занятости ячеек");
            }
        }

        /// <summary>
        /// The cells the order holds: its placement cells when some kitchen order of it occupies
        /// cells, otherwise none.
        /// </summary>
        private List<PlacementCell> GetOccupiedCells(IOrder baseOrder, IReadOnlyCollection<IKitchenOrder> kitchenOrders)
        {
            if (!kitchenOrders.Any(ko => OrderOccupancyHelper.IsOrderOccupyingCells(ko, baseOrder)))
            {
                return new List<PlacementCell>();
            }

            return _placementExternalDataService.ReadPlacementData(baseOrder)?.Cells?.Where(c => c != null).ToList()
                   ?? new List<PlacementCell>();
        }

        private static string Describe(IOrder order)
        {
            return $"Заказ №{order.Number} ({order.Id})";
        }

        private static IEnumerable<PlacementCell> Sorted(IEnumerable<PlacementCell> cells)
        {
            return (cells ?? Enumerable.Empty<PlacementCell>())
                .Where(c => c != null)
                .OrderBy(c => c.CabinetNum)
                .ThenBy(c => c.Num);
        }

        private static int Compare(PlacementCell x, PlacementCell y)
        {
            var byCabinet = x.CabinetNum.CompareTo(y.CabinetNum);
            return byCabinet != 0 ? byCabinet : x.Num.CompareTo(y.Num);
        }
    }
}
