/*
 * Settings for order pickup, with the default values that apply until a property is assigned.
 * ConfigurationButtonHandler edits this object in a dialog, and AnchorCellHelper reads BoxTypes
 * from it.
 */
using System;
using System.Collections.Generic;

namespace Plugin.App.Models.Configs;

public class OrderPickupConfig
{
    /// <summary>
    /// By default there are 3 boxes with 12 cells each.
    /// </summary>
    public int BoxCount { get; set; } = 3;
    public int CellCountPerBox { get; set; } = 12;
    public int OverdueDelayMinutes { get; set; } = 15;
    public int AutoServeDelayMinutes { get; set; } = 15;
    public int TraySelectionCloseDelaySeconds { get; set; } = 4;
    public bool CloseSelfDeliveryOnServed { get; set; } = true;
    public bool ProcessOrdersWithoutSource { get; set; } = false;
    public List<string> ProcessingSources { get; set; } = [];
    public string CloudApiLogin { get; set; }
    public string OrganizationId { get; set; }
    public List<Guid> OrderTypeIgnoreIds { get; set; } = [];
    public bool ProcessHallOrders { get; set; } = true;
    public List<Guid> AcceptedCookingPlaceIds { get; set; } = [];
    public List<Guid> BusinessLunchCookingPlaceIds { get; set; } = [];
    
    public List<int> BuisenessLunchBoxes { get; set; } = [];
    
    /// <summary>
    /// Maps a cabinet number to its box type; AnchorCellHelper treats any cabinet missing from this
    /// map as a regular box.
    /// </summary>
    public Dictionary<int, BoxType> BoxTypes { get; set; } = [];
}
