/*
 * Code-behind for a user control that shows an order number, a box number and a cell list, each
 * formatted into a prefixed label. An acknowledgement button is bound to the close command.
 * Bindings exist only while the view is activated, and theme resources are applied once at
 * construction.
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
    public partial class PlacementHintView : UserControl, IViewFor<PlacementHintViewModel>
    {
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(nameof(ViewModel), typeof(PlacementHintViewModel), typeof(PlacementHintView));

        public PlacementHintView()
        {
            InitializeComponent();

            this.WhenActivated(disposable =>
            {
                this.BindCommand(ViewModel, x => x.CloseCommand, x => x.UnderstoodButton).DisposeWith(disposable);

                // Each selector prepends a fixed label to the raw value, so order number 42 shows
                // as that label followed by 42. The cell list text arrives already formatted from
                // the view model, and only the label is added here.
                this.OneWayBind(ViewModel, x => x.OrderNumber, x => x.OrderNumberTextBlock.Text, number => $"Заказ №{number}").DisposeWith(disposable);
                this.OneWayBind(ViewModel, x => x.BoxNumber, x => x.BoxNumberTextBlock.Text, box => $"Бокс №{box}").DisposeWith(disposable);
                this.OneWayBind(ViewModel, x => x.CellNumbersText, x => x.CellNumbersTextBlock.Text, cells => $"Ячейки: {cells}").DisposeWith(disposable);
            });

            Locator.Current?.GetService<ResourceService>()?.SetTheme(this.Resources);
        }

        public PlacementHintViewModel ViewModel
        {
            get => (PlacementHintViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel
        {
            get => this.ViewModel;
            set => this.ViewModel = (PlacementHintViewModel)value;
        }
    }
}
