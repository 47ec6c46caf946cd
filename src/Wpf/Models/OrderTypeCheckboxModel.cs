/*
 * A row for an order type checkbox, keyed by the order type's Guid, with a display name and a
 * Selected flag.
 */
using System;
using ReactiveUI.Fody.Helpers;

namespace Plugin.App.Wpf.Models;

public class OrderTypeCheckboxModel
{
    [Reactive]
    public string Name { get; set; }
    
    [Reactive]
    public Guid Id { get; set; }
    
    [Reactive]
    public bool Selected { get; set; }
}
