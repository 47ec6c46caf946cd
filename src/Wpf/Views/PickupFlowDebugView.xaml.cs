/*
 * Code-behind for a user control that wires start and cancel buttons to its view model's commands
 * while activated and disposes both bindings on deactivation. It applies theme resources once, at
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
    public partial class PickupFlowDebugView : UserControl, IViewFor<PickupFlowDebugViewModel>
    {
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(nameof(ViewModel), typeof(PickupFlowDebugViewModel), typeof(PickupFlowDebugView));

        public PickupFlowDebugView()
        {
            InitializeComponent();

            this.WhenActivated(disposable =>
            {
                // Binding through the command lets each button's enabled state follow whether the
                // command can execute.
                this.BindCommand(ViewModel, x => x.StartCommand, x => x.StartButton).DisposeWith(disposable);
                this.BindCommand(ViewModel, x => x.CancelCommand, x => x.CancelButton).DisposeWith(disposable);
            });

            Locator.Current?.GetService<ResourceService>()?.SetTheme(this.Resources);
        }

        public PickupFlowDebugViewModel ViewModel
        {
            get => (PickupFlowDebugViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel
        {
            get => this.ViewModel;
            // Casting an object that is not a PickupFlowDebugViewModel throws
            // InvalidCastException; null clears the dependency property.
            set => this.ViewModel = (PickupFlowDebugViewModel)value;
        }
    }
}
