/*
 * Code-behind for a user control that shows cabinets with their cells and offers a close command.
 * Its bindings exist only while the view is activated and are disposed on deactivation. Theme
 * resources are applied once, at construction.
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
    public partial class CellsOverviewView : UserControl, IViewFor<CellsOverviewViewModel>
    {
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(nameof(ViewModel), typeof(CellsOverviewViewModel), typeof(CellsOverviewView));

        public CellsOverviewView()
        {
            InitializeComponent();

            this.WhenActivated(disposable =>
            {
                this.BindCommand(ViewModel, x => x.CloseCommand, x => x.CloseButton).DisposeWith(disposable);

                // Each cabinet lists its cells, coloured free/taken by the converter in the XAML.
                this.OneWayBind(ViewModel, x => x.Cabinets, x => x.CabinetsItemsControl.ItemsSource).DisposeWith(disposable);
            });

            // With no locator or no registered ResourceService, the null-conditional calls skip
            // theming instead of throwing.
            Locator.Current?.GetService<ResourceService>()?.SetTheme(this.Resources);
        }

        public CellsOverviewViewModel ViewModel
        {
            get => (CellsOverviewViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel
        {
            get => this.ViewModel;
            // Assigning an object of another type throws InvalidCastException; null passes
            // through.
            set => this.ViewModel = (CellsOverviewViewModel)value;
        }
    }
}
