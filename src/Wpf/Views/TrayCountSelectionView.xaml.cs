/*
 * Code-behind for a user control offering six tray-count buttons for an order. While activated, it
 * binds the order number, the panel's enabled state, messages about outside changes and a closing
 * countdown. Separately, it calls the view model's NotifyUiReadyForInteraction at most once, and
 * only after the control is loaded and has a view model. That call is deferred to dispatcher idle
 * time. Both Loaded and each ViewModel change try to schedule it, so whichever arrives last
 * triggers it.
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
    public partial class TrayCountSelectionView : UserControl, IViewFor<TrayCountSelectionViewModel>
    {
        /// <summary>
        /// The change callback lets a view model assigned after loading still trigger the
        /// notification. When the property is cleared, the callback also fires, but the null check
        /// stops it.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(nameof(ViewModel), typeof(TrayCountSelectionViewModel), typeof(TrayCountSelectionView), new PropertyMetadata(null, OnViewModelPropertyChanged));
        /// <summary>
        /// True while an idle callback is queued, so repeated triggers before it runs post nothing
        /// more.
        /// </summary>
        private bool _uiReadyNotifyIdlePosted;
        private bool _uiReadyNotificationSent;

        public TrayCountSelectionView()
        {
            InitializeComponent();

            this.WhenActivated(disposable =>
            {
                this.OneWayBind(ViewModel, x => x.OrderNumber, x => x.OrderNumberTextBlock.Text, number => $"Заказ №{number}").DisposeWith(disposable);
                // Disabling the panel disables the six buttons once the order was changed from outside.
                this.OneWayBind(ViewModel, x => x.CanSelectTrayCount, x => x.TrayCountButtonsPanel.IsEnabled).DisposeWith(disposable);

                // Each button hands its own count to the command.
                this.BindCommand(ViewModel, x => x.SelectTrayCountCommand, x => x.TrayCount1Button, Observable.Return<object>(1)).DisposeWith(disposable);
                this.BindCommand(ViewModel, x => x.SelectTrayCountCommand, x => x.TrayCount2Button, Observable.Return<object>(2)).DisposeWith(disposable);
                this.BindCommand(ViewModel, x => x.SelectTrayCountCommand, x => x.TrayCount3Button, Observable.Return<object>(3)).DisposeWith(disposable);
                this.BindCommand(ViewModel, x => x.SelectTrayCountCommand, x => x.TrayCount4Button, Observable.Return<object>(4)).DisposeWith(disposable);
                this.BindCommand(ViewModel, x => x.SelectTrayCountCommand, x => x.TrayCount5Button, Observable.Return<object>(5)).DisposeWith(disposable);
                this.BindCommand(ViewModel, x => x.SelectTrayCountCommand, x => x.TrayCount6Button, Observable.Return<object>(6)).DisposeWith(disposable);

                this.OneWayBind(ViewModel, x => x.ExternalUpdateMessage, x => x.ExternalUpdateMessageTextBlock.Text).DisposeWith(disposable);
                this.OneWayBind(ViewModel, x => x.ExternalBoxText, x => x.ExternalBoxTextBlock.Text).DisposeWith(disposable);
                this.OneWayBind(ViewModel, x => x.ExternalCellsText, x => x.ExternalCellsTextBlock.Text).DisposeWith(disposable);
                // The countdown shows only while it runs.
                this.OneWayBind(ViewModel, x => x.ExternalCloseCountdownSeconds, x => x.ExternalCloseCountdownTextBlock.Text,
                    seconds => seconds > 0 ? $"Окно закроется через {seconds} с" : string.Empty).DisposeWith(disposable);
            });

            // The handler unsubscribes itself on first load, so later Loaded events do not
            // schedule again.
            this.Loaded += OnTrayCountSelectionViewLoaded;

            Locator.Current?.GetService<ResourceService>()?.SetTheme(this.Resources);
        }

        public TrayCountSelectionViewModel ViewModel
        {
            get => (TrayCountSelectionViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (TrayCountSelectionViewModel)value;
        }

        private static void OnViewModelPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is TrayCountSelectionView view)
            {
                view.TryScheduleUiReadyNotification();
            }
        }

        private void OnTrayCountSelectionViewLoaded(object sender, RoutedEventArgs e)
        {
            this.Loaded -= OnTrayCountSelectionViewLoaded;
            TryScheduleUiReadyNotification();
        }

        private void TryScheduleUiReadyNotification()
        {
            // For example, a view model set before Loaded returns here on the IsLoaded check, and
            // Loaded then retries.
            if (_uiReadyNotificationSent || !IsLoaded || ViewModel == null || _uiReadyNotifyIdlePosted)
            {
                return;
            }

            _uiReadyNotifyIdlePosted = true;
            // ApplicationIdle runs the callback after pending higher-priority work such as layout
            // and rendering.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(() =>
            {
                // Cleared first, so a later ViewModel assignment can post again if the checks
                // below bail out. The checks repeat because the view may have unloaded or lost its
                // view model while queued.
                _uiReadyNotifyIdlePosted = false;
                if (_uiReadyNotificationSent || ViewModel == null || !IsLoaded)
                {
                    return;
                }

                // Set before the call, so a trigger raised from inside the view model cannot send
                // twice.
                _uiReadyNotificationSent = true;
                ViewModel.NotifyUiReadyForInteraction();
            }));
        }
    }
}
