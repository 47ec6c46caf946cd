/*
 * Models the pickup context of an order as a list of placement cells, each with two numbers and
 * cell and locker strings. The list starts empty.
 */
using System.Collections.Generic;

namespace Plugin.App.OrderSnapshotLivestate.Models
{
    /// <summary>
    /// Ячейка размещения заказа для самовыдачи.
    /// </summary>
    public sealed class OrderPlacementCell
    {
        public int Num { get; set; }

        public int CabinetNum { get; set; }

        public string Cell { get; set; }

        public string Locker { get; set; }
    }

    public sealed class PickupCellsSnapshot
    {
        public IList<OrderPlacementCell> Cells { get; set; } = new List<OrderPlacementCell>();
    }
}
