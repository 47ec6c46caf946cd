/*
 * Code-behind that binds the business-lunch box view to its view model. While the view is active,
 * it binds the close and save commands to two buttons and feeds two view-model lists into two
 * items controls. After InitializeComponent, it applies the theme from a ResourceService resolved
 * through Splat, when one is registered. The view model lives in a dependency property, so WPF and
 * ReactiveUI read the same value.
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
    /// <summary>
    /// View для конфигурации блюд для бизнес ланчей.
    /// </summary>
    public partial class BusinessLunchBoxConfigurationView : IViewFor<BusinessLunchBoxConfigurationViewModel>
    {
        /// <summary>
        /// Registered without metadata, so the default is null until a view model is assigned.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(nameof(ViewModel),
                typeof(BusinessLunchBoxConfigurationViewModel), typeof(BusinessLunchBoxConfigurationView));

        public BusinessLunchBoxConfigurationViewModel ViewModel
        {
            get { return (BusinessLunchBoxConfigurationViewModel)GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); }
        }

        object IViewFor.ViewModel
        {
            get { return ViewModel; }
            // A value of another type throws InvalidCastException. Null passes the cast.
            set { ViewModel = (BusinessLunchBoxConfigurationViewModel)value; }
        }

        public BusinessLunchBoxConfigurationView()
        {
            this.InitializeComponent();

            // Bindings are created on each activation and disposed on deactivation, so a view
            // shown again is bound afresh.
            this.WhenActivated(disposable =>
            {
                this.BindCommand(this.ViewModel, vm => vm.CloseCommand, v => v.CloseButton).DisposeWith(disposable);
                this.BindCommand(this.ViewModel, vm => vm.SaveCommand, v => v.ContinueButton).DisposeWith(disposable);

                // One-way, so the items control never writes back to the view model list.
                this.OneWayBind(this.ViewModel, vm => vm.BoxChoiseListBindable,
                    v => v.BoxChoiseItemsControl.ItemsSource).DisposeWith(disposable);

                this.OneWayBind(this.ViewModel, vm => vm.CookingPlaceTypeListBindable,
                    v => v.CookingPlaceTypeItemsControl.ItemsSource).DisposeWith(disposable);
            });

            // With no locator or no registered service, the theme is simply not applied and no
            // exception is raised.
            var resourceService = Splat.Locator.Current?.GetService<Plugin.Sdk.Wpf.Services.ResourceService>();
            resourceService?.SetTheme(this.Resources);
        }
    }
}
