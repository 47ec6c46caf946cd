using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using Plugin.App.Wpf.ViewModels;
using Plugin.Sdk.Wpf.Services;
using ReactiveUI;
using Splat;

namespace Plugin.App.Wpf.Views
{
    /// <summary>
    /// Main settings dialog. The editable fields are two-way WPF bindings to ViewModel (in the
    /// XAML); the list and the buttons are bound here while the view is active.
    /// </summary>
    public partial class OrderPickupConfigurationView : UserControl, IViewFor<OrderPickupConfigurationViewModel>
    {
        /// <summary>
        /// Dependency property holding the view model, so the XAML bindings follow it.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(nameof(ViewModel), typeof(OrderPickupConfigurationViewModel), typeof(OrderPickupConfigurationView));

        public OrderPickupConfigurationView()
        {
            InitializeComponent();

            this.WhenActivated(disposable =>
            {
                this.OneWayBind(ViewModel, x => x.ProcessingSources, x => x.ProcessingSourcesItemsControl.ItemsSource).DisposeWith(disposable);

                this.BindCommand(ViewModel, x => x.AddSourceCommand, x => x.AddSourceButton).DisposeWith(disposable);
                this.BindCommand(ViewModel, x => x.SaveCommand, x => x.SaveButton).DisposeWith(disposable);
                this.BindCommand(ViewModel, x => x.CloseCommand, x => x.CloseButton).DisposeWith(disposable);
                this.BindCommand(ViewModel, x => x.ShowCellsOverviewCommand, x => x.ShowCellsOverviewButton).DisposeWith(disposable);
                this.BindCommand(ViewModel, x => x.ShowOrderTypeIgnoreConfiguration, x => x.ShowOrderTypeIgnoreButton).DisposeWith(disposable);
                this.BindCommand(ViewModel, x => x.ShowBusinessLunchBoxConfiguration, x => x.ShowBusinessLunchBoxButton).DisposeWith(disposable);
                this.BindCommand(ViewModel, x => x.ShowCookingPlaceTypeConfiguration, x => x.ShowCookingPlaceTypeButton).DisposeWith(disposable);
            });

            // Runs after InitializeComponent so theme resources merge into the loaded dictionary.
            Locator.Current?.GetService<ResourceService>()?.SetTheme(this.Resources);
        }

        public OrderPickupConfigurationViewModel ViewModel
        {
            get => (OrderPickupConfigurationViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel
        {
            get => this.ViewModel;
            set => this.ViewModel = (OrderPickupConfigurationViewModel)value;
        }
    }
}
