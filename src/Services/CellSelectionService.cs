/*
 * Chooses free storage cells for an order's trays at two trays per cell, and returns only cells
 * that all sit in one cabinet. FindOptimalCells checks the tray count, gets the free cells and
 * works out how many cells are needed. It then tries each box type, the priority type first. For
 * each type it filters cells by business-lunch cabinet membership from the remote config, searches
 * the cells after an anchor cell first if one exists, and otherwise searches the whole filtered
 * set. The segment search tries consecutive numbers first, then the tightest window inside a
 * cabinet, then a window over every cabinet, scored by CalculateDistance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plugin.App.Helpers;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.App.Models.Placement;
using Plugin.Sdk.Configs;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Serilog;
using ILogger = Serilog.ILogger;

namespace Plugin.App.Services;

/// <summary>
/// Сервис для поиска оптимальных ячеек для размещения заказа
/// </summary>
public class CellSelectionService : ICellSelectionService
{
    /// <summary>
    /// Количество подносов в ячейке
    /// </summary>
    private const int TraysPerCell = 2;

    private readonly ILogger _logger;
    private readonly IFreeCellsService _freeCellsService;
    private readonly IExternalDataService _externalDataService;
    /// <summary>
    /// Read again on every GetPriorityCells call, so the business-lunch cabinet map follows the
    /// current remote config.
    /// </summary>
    private readonly RemoteConfigurationService<OrderPickupConfig> _configService;

    public CellSelectionService(ILogger logger, IFreeCellsService freeCellsService, IExternalDataService externalDataService, RemoteConfigurationService<OrderPickupConfig> configService)
    {
        _logger = logger;
        _configService = configService;
        _freeCellsService = freeCellsService;
        _externalDataService = externalDataService;
    }

    /// <summary>
    /// Находит оптимальные ячейки для указанного количества подносов
    /// </summary>
    public List<PlacementCell> FindOptimalCells(int trayCount, BoxType priorityBoxType)
    {
        return DebugHelper.MeasureExecution(() =>
        {
            // The 1 to 6 tray range gives 1 to 3 cells. Failures here and below return null, not
            // an empty list.
            if (trayCount < 1 || trayCount > 6)
            {
                _logger.Warning("Некорректное количество подносов: {TrayCount}. Ожидается значение от 1 до 6", trayCount);
                return null;
            }
            
            var freeCells = _freeCellsService.CalculateFreeCells();
            
            if (freeCells == null || freeCells.Count == 0)
            {
                _logger.Warning("Нет свободных ячеек для размещения заказа с {TrayCount} подносами", trayCount);
                return null;
            }
            
            // For example, 5 trays gives (5 + 1) / 2 = 3 cells.
            var requiredCellsCount = CalculateRequiredCellsCount(trayCount);
            
            if (requiredCellsCount > freeCells.Count)
            {
                _logger.Warning("Недостаточно свободных ячеек для размещения заказа. Требуется: {Required}, доступно: {Available}", requiredCellsCount, freeCells.Count);
                return null;
            }

            List<PlacementCell> optimalCells = null;
            // Sorting by a bool puts the priority type last-to-first as true before false.
            // OrderByDescending is stable, so the other types keep enum declaration order.
            foreach (var boxType in Enum.GetValues(typeof(BoxType)).Cast<BoxType>().OrderByDescending(x => x == priorityBoxType)) 
            {
                var priorityCells = GetPriorityCells(freeCells, boxType);
                if (priorityCells == null || priorityCells.Count == 0)
                {
                    _logger.WithoutSentry().Warning("В типе ящиков {Type} нет свободных ячеек для размещения заказа с {TrayCount} подносами.", boxType, trayCount);
                    continue;
                }
                
                var anchorCell = AnchorCellHelper.GetAnchorCell(_freeCellsService, _externalDataService, boxType, _logger);

                if (anchorCell is null)
                {
                    // With no anchor, the whole filtered set for this box type is searched.
                    optimalCells = TryFindOptimalCellsInSegment(trayCount, requiredCellsCount, priorityCells);
                }
                else
                {
                    _logger.Information("В качестве якоря определена ячейка: {Cell}.", anchorCell.Num);
                    var tailCells = _freeCellsService.GetFreeTailCells(priorityCells, anchorCell);
                    if (tailCells is not null && tailCells.Count > 0)
                    {
                        optimalCells = TryFindOptimalCellsInSegment(trayCount, requiredCellsCount, tailCells);
                    }
                    
                    if (optimalCells == null || optimalCells.Count == 0)
                    {
                        optimalCells = TryFindOptimalCellsInSegment(trayCount, requiredCellsCount, priorityCells);
                    }
                }
                
                // The first box type that yields cells wins. Later types are tried only when this
                // one produced null.
                if (optimalCells is not null && optimalCells.Count > 0)
                {
                    _logger.Information("Найдено оптимальное решение для боксов типа {boxType}", boxType);
                    break;
                }
                
                _logger.Information("Не удалось найти оптимальное решение для боксов типа {boxType}", boxType);
            }

            // Null when every box type failed.
            return optimalCells;
        }, _logger, "FindOptimalCells", description: $"Поиск оптимальных ячеек для {trayCount} подносов и приоритетного типа {priorityBoxType}");
    }
    
    /// <summary>
    /// Получает приоритетные ячейки для заданного типа ящиков
    /// </summary>
    private List<PlacementCell> GetPriorityCells(List<PlacementCell> freeCells, BoxType boxType)
    {
        // With no config or no BoxTypes map, every free cell is returned unfiltered, whatever the
        // box type.
        var boxTypes = _configService.Get()?.BoxTypes;
        
        if (freeCells == null || boxTypes == null)
        {
           return freeCells;
        }

        // The map's keys are compared with CabinetNum, so they are cabinet numbers. Only the
        // cabinets mapped to BusinessLunch are collected.
        var businessLunchCabinets = boxTypes.Where(t => t.Value == BoxType.BusinessLunch).Select(t => t.Key).ToHashSet();

        // Every type other than BusinessLunch shares one pool: all cabinets not mapped to business
        // lunch. Null entries are dropped in both branches.
        if (boxType != BoxType.BusinessLunch)
        {
            return freeCells.Where(x => x != null && !businessLunchCabinets.Contains(x.CabinetNum)).ToList();
        }
        else
        {
            return freeCells.Where(x => x != null && businessLunchCabinets.Contains(x.CabinetNum)).ToList();
        }
    }

    /// <summary>
    /// Пытается найти оптимальные ячейки в одном сегменте свободных ячеек.
    /// </summary>
    private List<PlacementCell> TryFindOptimalCellsInSegment(int trayCount, int requiredCellsCount, List<PlacementCell> freeCells)
    {
        // Callers pass a non-empty list, so First has an element. It picks the lowest cabinet,
        // then the lowest cell number.
        if (requiredCellsCount == 1)
        {
            return new List<PlacementCell> { freeCells.OrderBy(c => c.CabinetNum).ThenBy(c => c.Num).First() };
        }
        
        var optimalCells = FindOptimalCellsByPriority(freeCells, requiredCellsCount);

        if (optimalCells == null || optimalCells.Count == 0)
        {
            _logger.Warning("Не удалось найти оптимальные ячейки для размещения заказа с {TrayCount} подносами", trayCount);
            return null;
        }
        
        // The third search in FindOptimalCellsByPriority works across cabinets, so its result can
        // mix them. Such results are rejected here.
        var uniqueCabinets = optimalCells.Select(c => c.CabinetNum).Distinct().Count();
        if (uniqueCabinets > 1)
        {
            _logger.Error("ОШИБКА АЛГОРИТМА: Найдены ячейки из разных боксов для размещения заказа с {TrayCount} подносами. Ячейки: {Cells}. Это некорректно, так как заказ должен размещаться в одном боксе",
                trayCount,
                string.Join(", ", optimalCells.Select(c => $"Бокс {c.CabinetNum}, Ячейка {c.Num}")));
            return null;
        }
        
        _logger.Information("Найдены оптимальные ячейки для размещения заказа с {TrayCount} подносами: {Cells}", trayCount, string.Join(", ", optimalCells.Select(c => $"Бокс {c.CabinetNum}, Ячейка {c.Num}")));
        
        return optimalCells;
    }

    /// <summary>
    /// Вычисляет необходимое количество ячеек для заданного количества подносов
    /// </summary>
    /// <param name="trayCount">Количество подносов</param>
    /// <returns>Необходимое количество ячеек</returns>
    private int CalculateRequiredCellsCount(int trayCount)
    {
        // Округляем вверх: (trayCount + TraysPerCell - 1) / TraysPerCell
        return (trayCount + TraysPerCell - 1) / TraysPerCell;
    }

    /// <summary>
    /// Находит оптимальные ячейки с учетом приоритетов:
    /// 1. Ячейки в одном боксе, идущие подряд
    /// 2. Близко расположенные ячейки в одном боксе
    /// 3. Ближайшие к основным ячейкам в других ящиках
    /// </summary>
    private List<PlacementCell> FindOptimalCellsByPriority(List<PlacementCell> freeCells, int requiredCount)
    {
        // Сортируем ячейки: по возрастанию номера бокса, затем по возрастанию номера ячейки
        var sortedCells = freeCells.OrderBy(c => c.CabinetNum)
            .ThenBy(c => c.Num)     // Вначале по боксам, потом по ячейкам
            .ToList();

        // Приоритет 1: Ищем ячейки в одном боксе, идущие подряд
        var consecutiveCells = FindConsecutiveCellsInSameCabinet(sortedCells, requiredCount);
        // Each search returns null or exactly requiredCount cells. The count check also guards
        // against partial lists.
        if (consecutiveCells != null && consecutiveCells.Count == requiredCount)
        {
            return consecutiveCells;
        }

        // Приоритет 2: Ищем близко расположенные ячейки в одном боксе
        var closestCells = FindClosestCellsInSameCabinet(sortedCells, requiredCount);
        if (closestCells != null && closestCells.Count == requiredCount)
        {
            return closestCells;
        }

        // Приоритет 3: Ищем ближайшие ячейки (в том числе из других боксов)
        var fallbackCells = FindClosestCells(sortedCells, requiredCount);
        // The window may cross cabinets. Each cabinet step adds 1000 to its distance, so windows
        // with fewer cabinet changes rank better.
        if (fallbackCells != null && fallbackCells.Count == requiredCount)
        {
            return fallbackCells;
        }

        return null;
    }

    /// <summary>
    /// Находит ячейки в одном боксе, идущие подряд (номера соседние)
    /// </summary>
    private List<PlacementCell> FindConsecutiveCellsInSameCabinet(List<PlacementCell> sortedCells, int requiredCount)
    {
        // Группируем ячейки по боксам
        var cellsByCabinet = sortedCells.GroupBy(c => c.CabinetNum);

        // The input is sorted by cabinet, and GroupBy keeps first-appearance order. The first
        // match therefore has the lowest cabinet and the lowest starting cell.
        foreach (var cabinetGroup in cellsByCabinet)
        {
            var cellsInCabinet = cabinetGroup.OrderBy(c => c.Num).ToList();
            
            // Ищем последовательность ячеек, идущих подряд
            for (int i = 0; i <= cellsInCabinet.Count - requiredCount; i++)
            {
                var consecutiveGroup = new List<PlacementCell> { cellsInCabinet[i] };
                
                // Проверяем, что следующие ячейки идут подряд
                for (int j = 1; j < requiredCount; j++)
                {
                    var expectedNum = consecutiveGroup[j - 1].Num + 1;
                    // The next cell is found by number anywhere in the cabinet, not by list
                    // position. For example, free cells 3, 4, 6, 7 with 2 needed return [3, 4].
                    // With 3 needed, starts 3 and 4 both break at the missing 5, and this cabinet
                    // yields nothing.
                    var nextCell = cellsInCabinet.FirstOrDefault(c => c.Num == expectedNum);
                    
                    if (nextCell != null)
                    {
                        consecutiveGroup.Add(nextCell);
                    }
                    else
                    {
                        break; // Дорожка прервалась
                    }
                }
                
                // Если нашли достаточно ячеек, идущих подряд
                if (consecutiveGroup.Count == requiredCount)
                {
                    return consecutiveGroup;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Находит близко расположенные ячейки в одном боксе
    /// </summary>
    private List<PlacementCell> FindClosestCellsInSameCabinet(List<PlacementCell> sortedCells, int requiredCount)
    {
        var cellsByCabinet = sortedCells.GroupBy(c => c.CabinetNum);
        List<PlacementCell> bestCandidate = null;
        // int.MaxValue as the start value lets the first valid candidate always win the first
        // comparison.
        var minDistance = int.MaxValue;

        foreach (var cabinetGroup in cellsByCabinet)
        {
            var cellsInCabinet = cabinetGroup.OrderBy(c => c.Num).ToList();
            
            // Cabinets with too few free cells are skipped, because one cabinet must hold the
            // whole order.
            if (cellsInCabinet.Count >= requiredCount)
            {
                // Ищем близко расположенные ячейки в этом боксе
                var candidate = FindClosestCellsInList(cellsInCabinet, requiredCount);
                if (candidate != null && candidate.Count == requiredCount)
                {
                    var distance = CalculateDistance(candidate);
                    // The strict less-than keeps the earlier cabinet on ties. Inside one cabinet
                    // the distance of a sorted window equals its last number minus its first.
                    if (distance < minDistance)
                    {
                        minDistance = distance;
                        bestCandidate = candidate;
                    }
                }
            }
        }

        return bestCandidate;
    }

    /// <summary>
    /// Находит ближайшие ячейки (в том числе из других боксов)
    /// </summary>
    private List<PlacementCell> FindClosestCells(List<PlacementCell> sortedCells, int requiredCount)
    {
        // Same guard as in FindClosestCellsInList, so a list that is too short returns null before
        // scanning.
        if (sortedCells.Count < requiredCount)
            return null;

        return FindClosestCellsInList(sortedCells, requiredCount);
    }

    /// <summary>
    /// Находит наиболее близко расположенные ячейки в списке
    /// </summary>
    private List<PlacementCell> FindClosestCellsInList(List<PlacementCell> cells, int requiredCount)
    {
        if (cells.Count < requiredCount)
            return null;

        List<PlacementCell> bestCombination = null;
        var minDistance = int.MaxValue;

        // Slides a window of requiredCount adjacent entries over the sorted list and keeps the one
        // with the lowest distance, the earliest on ties. For example, numbers 1, 5, 6, 9 with 2
        // needed score 4, 1 and 3, giving [5, 6].
        for (int i = 0; i <= cells.Count - requiredCount; i++)
        {
            var combination = new List<PlacementCell>();
            for (int j = 0; j < requiredCount; j++)
            {
                combination.Add(cells[i + j]);
            }

            var distance = CalculateDistance(combination);
            if (distance < minDistance)
            {
                minDistance = distance;
                bestCombination = combination.ToList(); // Создаем копию
            }
        }

        return bestCombination;
    }

    /// <summary>
    /// Вычисляет "расстояние" между ячейками (сумма модулей разностей номеров)
    /// </summary>
    private int CalculateDistance(List<PlacementCell> cells)
    {
        // One cell, or none, has no gaps and scores 0.
        if (cells == null || cells.Count < 2)
            return 0;

        var distance = 0;
        for (int i = 0; i < cells.Count - 1; i++)
        {
            var cell1 = cells[i];
            var cell2 = cells[i + 1];
            
            // Разница по боксам
            var cabinetDiff = Math.Abs(cell2.CabinetNum - cell1.CabinetNum) * 1000;
            
            // Разница по номерам ячеек
            var cellDiff = Math.Abs(cell2.Num - cell1.Num);
            
            distance += cabinetDiff + cellDiff;
        }

        return distance;
    }
}
