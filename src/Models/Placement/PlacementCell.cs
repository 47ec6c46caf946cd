using System.Text.Json.Serialization;

namespace Plugin.App.Models.Placement;

/// <summary>
/// A cell is identified by the pair of cabinet number and cell number. The JSON names are
/// snake_case.
/// </summary>
public class PlacementCell
{
    /// <summary>
    /// Номер ячейки
    /// </summary>
    [JsonPropertyName("num")]
    public int Num { get; set; }
        
    /// <summary>
    /// Номер шкафа
    /// </summary>
    [JsonPropertyName("cabinet_num")]
    public int CabinetNum { get; set; }
}
