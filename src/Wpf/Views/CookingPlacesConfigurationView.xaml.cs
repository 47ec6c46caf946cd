/*
 * Code-behind that binds the cooking-places view to its view model. While the view is active, it
 * binds close and save to two buttons and one list to an items control, and releases these
 * bindings on deactivation. After InitializeComponent, it applies the theme from a Splat-resolved
 * ResourceService if present.
 */
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using ReactiveUI;
using Splat;
using Plugin.App.Wpf.ViewModels;

namespace Plugin.App.Wpf.Views
{
    public partial class CookingPlacesConfigurationView : IViewFor<CookingPlacesConfigurationViewModel> 
    {
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(nameof(ViewModel),
                typeof(CookingPlacesConfigurationViewModel), typeof(CookingPlacesConfigurationView));

        public CookingPlacesConfigurationViewModel ViewModel
        {
            get { return (CookingPlacesConfigurationViewModel)GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); }
        }

        object IViewFor.ViewModel
        {
            get { return ViewModel; }
            // A value of another type throws InvalidCastException. Null passes the cast.
            set { ViewModel = (CookingPlacesConfigurationViewModel)value; }
        }

        public CookingPlacesConfigurationView()
        {
            this.InitializeComponent();

            // Bindings are rebuilt on every activation and disposed with it.
            this.WhenActivated(disposable =>
            {
                this.BindCommand(this.ViewModel, vm => vm.CloseCommand, v => v.CloseButton).DisposeWith(disposable);
                this.BindCommand(this.ViewModel, vm => vm.SaveCommand, v => v.ContinueButton).DisposeWith(disposable);

                this.OneWayBind(this.ViewModel, vm => vm.CookingPlaceTypeListBindable,
                    v => v.CookingPlaceTypeItemsControl.ItemsSource).DisposeWith(disposable);
            });

            // When no locator or no service is registered, the theme step is skipped without an
            // error.
            var resourceService = Splat.Locator.Current?.GetService<Plugin.Sdk.Wpf.Services.ResourceService>();
            resourceService?.SetTheme(this.Resources);
        }
    }
}
