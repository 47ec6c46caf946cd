/*
 * One cabinet in the cells overview; CellsOverviewViewModel fills Cells in ascending cell order
 * before it adds the cabinet.
 */
using System.Collections.ObjectModel;
using ReactiveUI;

namespace Plugin.App.Wpf.ViewModels;

public class CabinetViewModel : ReactiveObject
{
    public int CabinetNumber { get; set; }

    public ObservableCollection<CellViewModel> Cells { get; } = [];
}
