/*
 * Code-behind for a user control listing overdue orders, with a continue command. While activated,
 * it binds the list and shows an empty-state border when the order count is zero. Every binding is
 * disposed on deactivation. Theme resources are applied once, after InitializeComponent.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using Plugin.App.Wpf.ViewModels;
using Plugin.Sdk.Wpf.Services;
using ReactiveUI;
using Splat;

namespace Plugin.App.Wpf.Views
{
    public partial class OverdueOrdersView : UserControl, IViewFor<OverdueOrdersViewModel>
    {
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(nameof(ViewModel), typeof(OverdueOrdersViewModel), typeof(OverdueOrdersView));

        public OverdueOrdersView()
        {
            InitializeComponent();

            this.WhenActivated(disposable =>
            {
                this.OneWayBind(ViewModel, x => x.Orders, x => x.OrdersList.ItemsSource).DisposeWith(disposable);

                // Tracks Orders.Count through the view model. A count of 0 makes EmptyBorder
                // Visible, while a count of 3 collapses it so only the list shows.
                this.WhenAnyValue(x => x.ViewModel.Orders.Count)
                    .Select(count => count == 0 ? Visibility.Visible : Visibility.Collapsed)
                    .BindTo(this, x => x.EmptyBorder.Visibility)
                    .DisposeWith(disposable);

                this.BindCommand(ViewModel, x => x.ContinueCommand, x => x.ContinueButton).DisposeWith(disposable);
            });

            Locator.Current?.GetService<ResourceService>()?.SetTheme(this.Resources);
        }

        public OverdueOrdersViewModel ViewModel
        {
            get => (OverdueOrdersViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel
        {
            get => this.ViewModel;
            // A mismatched type throws InvalidCastException on the cast.
            set => this.ViewModel = (OverdueOrdersViewModel)value;
        }
    }
}
