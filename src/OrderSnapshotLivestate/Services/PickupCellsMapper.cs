/*
 * Turns an order's placement data, read through the placement service, into the pickup cells
 * section of a snapshot, where each placement cell becomes one snapshot cell with its numbers and
 * display labels. When the placement is missing or has no cells, Map logs at debug level and
 * returns a section created without setting any cells.
 */
using System.Linq;
using Plugin.App.Interfaces;
using Plugin.App.OrderSnapshotLivestate.Interfaces;
using Plugin.App.OrderSnapshotLivestate.Models;
using Resto.Front.Api.Data.Orders;
using Serilog;

namespace Plugin.App.OrderSnapshotLivestate.Services;

/// <summary>
/// Маппит размещение заказа в секцию <c>pickup.cells</c> payload'а Order Snapshot.
/// Данные размещения читаются через <see cref="IPlacementExternalDataService"/>.
/// </summary>
public sealed class PickupCellsMapper : IPickupCellsMapper
{
    private readonly ILogger _logger;
    private readonly IPlacementExternalDataService _placementExternalDataService;

    public PickupCellsMapper(ILogger logger, IPlacementExternalDataService placementExternalDataService)
    {
        _logger = logger;
        _placementExternalDataService = placementExternalDataService;
    }

    public PickupCellsSnapshot Map(IOrder order)
    {
        var placement = _placementExternalDataService.ReadPlacementData(order);
        if (placement?.Cells == null || placement.Cells.Count == 0)
        {
            _logger.Debug(
                "PickupCellsMapper: размещение для заказа {OrderId} отсутствует, секция pickup.cells будет пустой",
                order?.Id);
            return new PickupCellsSnapshot();
        }

        // Snapshot cells keep the same order as the placement's cell list.
        return new PickupCellsSnapshot
        {
            Cells = placement.Cells
                             .Select(MapCell)
                             .ToList()
        };
    }

    /// <summary>
    /// Labels are built from the numbers with Russian prefixes, so CabinetNum 3 and Num 12 give
    /// Locker "Бокс 3" and Cell "Ячейка 12".
    /// </summary>
    private static OrderPlacementCell MapCell(Plugin.App.Models.Placement.PlacementCell cell) =>
        new()
        {
            Num = cell.Num,
            CabinetNum = cell.CabinetNum,
            Locker = $"Бокс {cell.CabinetNum}",
            Cell = $"Ячейка {cell.Num}"
        };
}
