/*
 * Stores one "anchor" placement cell for each box type as JSON in external custom data.
 * GetAnchorCell reads the anchor back; if none is stored, it picks the lowest-numbered free cell
 * and stores that cell as the anchor. SetAnchorCell stores the last cell of a placement under the
 * business lunch key or the regular key, depending on the cabinet that cell belongs to. Both
 * methods run inside DebugHelper.MeasureExecution, so each call is also timed and logged.
 */
using System.Collections.Generic;
using System.Linq;
using Clients.General.HttpClient.Extensions;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.App.Models.Placement;
using Plugin.Sdk.Interfaces;
using Serilog;

namespace Plugin.App.Helpers;

public static class AnchorCellHelper
{
    /// <summary>
    /// Suffix of the storage key, which GetAnchorCacheKey prefixes with the box type, giving for
    /// example "Regular-SharedAnchorCell".
    /// </summary>
    private const string AnchorCellCacheKey = "SharedAnchorCell";

    public static PlacementCell? GetAnchorCell(IFreeCellsService freeCellsService,
        IExternalDataService externalDataService, 
        BoxType boxType, ILogger logger)
    {
        return DebugHelper.MeasureExecution(() =>
        {
            var anchorJson = externalDataService.TryGetCustomData(GetAnchorCacheKey(boxType));
        
            // A missing value and an empty stored value both lead to the fallback below.
            if (string.IsNullOrEmpty(anchorJson))
            {
                logger.Fatal("Не удалось получить якорь, в качестве якоря будет определена первая свободная ячейка");
                // Takes the lowest Num across all free cells, whatever their cabinet; if no cell
                // is free, nothing is stored and the next call tries again.
                var cell = freeCellsService.GetFreeCells().OrderBy(x => x.Num).FirstOrDefault();

                if (cell == null)
                    return null;
            
                logger.Information("В качестве якоря определена ячейка №{Cell}", cell.Num);
                externalDataService.SetCustomData(GetAnchorCacheKey(boxType), cell.ToJson());
                        
                return cell;
            }
            
            // A stored anchor is returned as it is, without checking whether that cell is still
            // free.
            return anchorJson.FromJson<PlacementCell>();
        }, logger, description: "Получение ячейки-якоря");
    }

    public static void SetAnchorCell(List<PlacementCell> optimalCells, IExternalDataService externalDataService,
        OrderPickupConfig config, ILogger logger)
    {
        DebugHelper.MeasureExecution(() =>
        {
            var anchorCell = GetLast(optimalCells);
            if (anchorCell == null)
                return;

            var businessLunchBoxes =
                config.BoxTypes.Where(x => x.Value == BoxType.BusinessLunch).Select(x => x.Key);

            // Cabinet membership comes from config.BoxTypes; any cabinet not mapped to
            // BusinessLunch, including a cabinet missing from the map, updates the Regular anchor
            // instead.
            if (businessLunchBoxes.Contains(anchorCell.CabinetNum))
            {
                externalDataService.SetCustomData(GetAnchorCacheKey(BoxType.BusinessLunch), anchorCell.ToJson());
                return;
            }

            externalDataService.SetCustomData(GetAnchorCacheKey(BoxType.Regular), anchorCell.ToJson());
        }, logger, description: "Установка ячейки-якоря");
    }

    private static string GetAnchorCacheKey(BoxType boxType)
    {
        return $"{boxType}-{AnchorCellCacheKey}";
    }

    private static PlacementCell GetLast(List<PlacementCell> optimalCells)
    {
        if (optimalCells == null || optimalCells.Count == 0)
        {
            return null;
        }
        
        // ^1 indexes from the end, so a list of three cells returns the cell at index 2.
        return optimalCells[^1];
    }
}
