/*
 * A WPF user control that wires close and save commands to its buttons, shows the view model's
 * order type list in an items control, and applies theme resources. The view model is held in a
 * dependency property and exposed through both the typed and untyped ReactiveUI view interfaces,
 * so ReactiveUI can set it while activation-scoped bindings read it.
 */
namespace Plugin.App.Wpf.Views;

using System.Reactive;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using Plugin.App.Wpf.Models;

using DynamicData.Binding;

using Plugin.Sdk.Wpf.Services;
using Plugin.App.Wpf.ViewModels;

using ReactiveUI;
using ReactiveUI.Fody.Helpers;

using Splat;

public partial class OrderTypeIgnoreConfigurationView : UserControl, IViewFor<OrderTypeIgnoreConfigurationViewModel>
{
    public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(nameof(ViewModel), typeof(OrderTypeIgnoreConfigurationViewModel), typeof(OrderTypeIgnoreConfigurationView));

    public OrderTypeIgnoreConfigurationView()
    {
        this.InitializeComponent();
        // Bindings are disposed when the view deactivates, so each activation recreates them
        // without duplicates.
        this.WhenActivated(disposable =>
        {
            this.BindCommand(this.ViewModel, vm => vm.CloseCommand,
                             view => view.CloseButton)
                    .DisposeWith(disposable);

            this.BindCommand(this.ViewModel, vm => vm.SaveCommand,
                             view => view.ContinueButton)
                    .DisposeWith(disposable);

            this.OneWayBind(
                               ViewModel,
                               vm => vm!.OrderTypeListBindable,
                               v => v.ProductGroupItemsControl.ItemsSource)
                       .DisposeWith(disposable);

        });
        // If no ResourceService is registered, the theme step is skipped.
        Locator.Current.GetService<ResourceService>()?.SetTheme(this.Resources);
    }

    public OrderTypeIgnoreConfigurationViewModel ViewModel
    {
        get => (OrderTypeIgnoreConfigurationViewModel)GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }

    object? IViewFor.ViewModel
    {
        get => ViewModel;
        // A value of another type throws InvalidCastException. Null passes through unchanged.
        set => ViewModel = (OrderTypeIgnoreConfigurationViewModel)value!;
    }

}
