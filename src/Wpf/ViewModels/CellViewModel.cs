/*
 * One cell in the overview, with its cabinet number, its cell number and whether it was free when
 * the overview was built.
 */
using ReactiveUI;

namespace Plugin.App.Wpf.ViewModels;

public class CellViewModel : ReactiveObject
{
    public int CabinetNumber { get; set; }
    public int CellNumber { get; set; }
    public bool IsFree { get; set; }
}
