/*
 * Code-behind for a user control showing an order number, a tray count, a periodically rewritten
 * box status and a list of order rows, with retry and cancel buttons bound to view model commands.
 * All bindings are made on activation and disposed on deactivation. Theme resources are applied
 * once at construction.
 */
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using Plugin.App.Wpf.ViewModels;
using Plugin.Sdk.Wpf.Services;
using ReactiveUI;
using Splat;

namespace Plugin.App.Wpf.Views
{
    public partial class PlacementRetryView : UserControl, IViewFor<PlacementRetryViewModel>
    {
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(nameof(ViewModel), typeof(PlacementRetryViewModel), typeof(PlacementRetryView));

        public PlacementRetryView()
        {
            InitializeComponent();

            this.WhenActivated(disposable =>
            {
                this.OneWayBind(ViewModel, x => x.OrderNumber, x => x.OrderNumberTextBlock.Text, number => $"Заказ №{number}").DisposeWith(disposable);
                // The count gets a fixed label prefix, so 2 renders as that label followed by 2,
                // while the view model keeps the raw number.
                this.OneWayBind(ViewModel, x => x.TrayCount, x => x.TrayCountTextBlock.Text, count => $"Подносов: {count}").DisposeWith(disposable);
                // Rewritten by the view model's three-second timer.
                this.OneWayBind(ViewModel, x => x.BoxesStatus, x => x.BoxesStatusTextBlock.Text).DisposeWith(disposable);
                // Rows reach the removed/issued commands through ElementName bindings in the XAML.
                this.OneWayBind(ViewModel, x => x.Orders, x => x.OrdersItemsControl.ItemsSource).DisposeWith(disposable);

                this.BindCommand(ViewModel, x => x.RetryCommand, x => x.RetryButton).DisposeWith(disposable);
                this.BindCommand(ViewModel, x => x.CancelCommand, x => x.CancelButton).DisposeWith(disposable);
            });

            Locator.Current?.GetService<ResourceService>()?.SetTheme(this.Resources);
        }

        public PlacementRetryViewModel ViewModel
        {
            get => (PlacementRetryViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel
        {
            get => this.ViewModel;
            // A mismatched type throws InvalidCastException from the cast; null clears the
            // property.
            set => this.ViewModel = (PlacementRetryViewModel)value;
        }
    }
}
