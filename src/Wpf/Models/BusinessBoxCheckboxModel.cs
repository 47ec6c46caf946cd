/*
 * A row for a box checkbox, keyed by an integer box id, with a display name and a Selected flag.
 */
using ReactiveUI.Fody.Helpers;

namespace Plugin.App.Wpf.Models;

public class BusinessBoxCheckboxModel
{
    [Reactive]
    public string Name { get; set; }
    
    [Reactive]
    public int Id { get; set; }
    
    [Reactive]
    public bool Selected { get; set; }
}
