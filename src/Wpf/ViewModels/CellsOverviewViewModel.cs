/*
 * Routable view model that shows every cell grouped by cabinet and marks which cells are free. The
 * constructor builds the whole overview once from IFreeCellsService: GetAllCells gives the layout
 * and CalculateFreeCells gives the free set. Nothing here rebuilds the overview after
 * construction. CloseCommand closes the host window on that window's dispatcher and then disposes
 * the view model's disposables.
 */
using Plugin.App.Interfaces;
using Plugin.App.Models.Placement;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Windows;
using Plugin.App.Comparers;
using ReactiveUI;
using Serilog;
using Splat;
using ILogger = Serilog.ILogger;
using Plugin.Sdk.Wpf.ViewModels;
using System.Reactive.Disposables;
using System.Windows.Threading;

namespace Plugin.App.Wpf.ViewModels;

public class CellsOverviewViewModel : ReactiveObject, IRoutableViewModel, IEnableLogger
{
    private readonly CompositeDisposable _disposables;
    private readonly ILogger _logger;
    private readonly IFreeCellsService _freeCellsService;
    
    public CellsOverviewViewModel(ILogger logger, IScreen screen, IFreeCellsService freeCellsService)
    {
        _logger = logger;
        _freeCellsService = freeCellsService;
        
        HostScreen = screen;
        Cabinets = new ObservableCollection<CabinetViewModel>();
        
        CloseCommand = ReactiveCommand.Create(Close);
        _disposables = new CompositeDisposable();

        BuildOverview();
    }

    public ObservableCollection<CabinetViewModel> Cabinets { get; }

    /// <summary>
    /// The cast and the ! assume that HostScreen is an AppRouterScreen whose View is already set;
    /// Close depends on this.
    /// </summary>
    public Dispatcher Dispatcher => ((AppRouterScreen)HostScreen).View!.Dispatcher;

    public string UrlPathSegment => nameof(CellsOverviewViewModel);

    public IScreen HostScreen { get; }

    public ReactiveCommand<Unit, Unit> CloseCommand { get; }
    
    private void BuildOverview()
    {
        // A null result from either service call is treated as an empty list.
        var allCells = _freeCellsService.GetAllCells() ?? [];
        var freeCells = _freeCellsService.CalculateFreeCells() ?? [];

        Cabinets.Clear();

        // With no cells, Cabinets stays empty, because it was cleared above.
        if (!allCells.Any())
        {
            _logger.Warning("Список ячеек пуст, визуализация ячеек недоступна");
            return;
        }

        // The comparer decides membership, so cells returned by the two separate service calls can
        // match even when they are different objects.
        var freeSet = new HashSet<PlacementCell>(freeCells, new PlacementCellEqualityComparer());

        // Sorting before GroupBy keeps cabinets and cells in ascending order, because GroupBy
        // preserves source order; for example cells (cabinet 2, cell 1), (1, 3) and (1, 1) give
        // cabinet 1 with cells 1 and 3, then cabinet 2 with cell 1.
        var groups = allCells
            .OrderBy(c => c.CabinetNum)
            .ThenBy(c => c.Num)
            .GroupBy(c => c.CabinetNum);

        foreach (var group in groups)
        {
            var cabinet = new CabinetViewModel
            {
                CabinetNumber = group.Key,
            };

            foreach (var cell in group)
            {
                cabinet.Cells.Add(new CellViewModel
                {
                    CabinetNumber = cell.CabinetNum,
                    CellNumber = cell.Num,
                    IsFree = freeSet.Contains(cell)
                });
            }

            Cabinets.Add(cabinet);
        }
    }

    private void Close()
    {
        // The close runs on the window's dispatcher, and the finally block disposes the view
        // model's resources even if closing the window throws.
        Dispatcher.Invoke(() =>
        {
            try
            {
                ((AppRouterScreen)HostScreen).View!.Close();
            }
            finally
            {
                _disposables.Dispose();
            }
        });
    }
}
