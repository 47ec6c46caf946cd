/*
 * Pairs an order's id and number with the placement cells it holds; PlacementCells starts as an
 * empty list rather than null.
 */
using Plugin.App.Models.Placement;
using System;
using System.Collections.Generic;

namespace Plugin.App.Models;

public class OverdueOrderInfo
{
    public Guid OrderId { get; set; }
    public string OrderNumber { get; set; }
    public List<PlacementCell> PlacementCells { get; set; } = [];
}
