using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Models.Configs;
using Plugin.App.Models.Placement;
using Plugin.App.Wpf.ViewModels;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.ViewModels;
using Plugin.Sdk.Wpf.Views;
using ReactiveUI;
using Resto.Front.Api;
using Splat;
using ILogger = Serilog.ILogger;

namespace Plugin.App.Services
{
    /// <summary>
    /// Opens the plug-in's dialogs. Every Show… call returns at once: on the UI dispatcher it
    /// creates the window and its screen, builds the view model with that screen, puts the view
    /// registered for it in Splat into the window and shows it non-modal. Results come back through
    /// the callbacks. The dispatcher is its only WPF-related field, so the service is created under
    /// Mono too; there the WPF part fails and is logged.
    /// </summary>
    public class ViewService : IViewService
    {
        private readonly ILogger _logger;
        private readonly IOperationService _operationService;
        private readonly RemoteConfigurationService<OrderPickupConfig> _configService;
        private readonly IFreeCellsService _freeCellsService;
        private readonly ICellSelectionService _cellSelectionService;
        private readonly Dispatcher _uiDispatcher;

        public ViewService(
            ILogger logger,
            IOperationService operationService,
            RemoteConfigurationService<OrderPickupConfig> configService,
            IFreeCellsService freeCellsService,
            ICellSelectionService cellSelectionService,
            Dispatcher uiDispatcher)
        {
            _logger = logger;
            _operationService = operationService;
            _configService = configService;
            _freeCellsService = freeCellsService;
            _cellSelectionService = cellSelectionService;
            _uiDispatcher = uiDispatcher;
        }

        /// <inheritdoc />
        public void ShowConfigurationDialog(OrderPickupConfig config, Action<OrderPickupConfig> onConfigSaved)
        {
            Show("Настройка зон выдачи", screen =>
                new OrderPickupConfigurationViewModel(_logger, screen, this, config, onConfigSaved));
        }

        /// <inheritdoc />
        public void ShowTrayCountSelectionDialog(Guid orderId, string orderNumber, Action<int> onTrayCountSelected,
            IObservable<(Guid, List<PlacementCell>)> baseOrderChangedFromOutside)
        {
            Show("Количество подносов", screen =>
                new TrayCountSelectionViewModel(_logger, screen, orderId, orderNumber, onTrayCountSelected,
                    baseOrderChangedFromOutside, _configService));
        }

        /// <inheritdoc />
        public void ShowPlacementHint(string orderNumber, List<PlacementCell> placementCells)
        {
            Show("Размещение заказа", screen =>
                new PlacementHintViewModel(_logger, screen, orderNumber, placementCells));
        }

        /// <inheritdoc />
        public void ShowOverdueOrdersDialog(List<OverdueOrderInfo> overdueOrders, Action<Guid> onOrderRemoved,
            Action<Guid> onOrderIssued)
        {
            Show("Просроченные заказы", screen =>
                new OverdueOrdersViewModel(_logger, screen, overdueOrders, onOrderRemoved, onOrderIssued));
        }

        /// <inheritdoc />
        public void ShowPlacementRetryDialog(string orderNumber, int trayCount, BoxType priorityBoxType,
            List<OverdueOrderInfo> activeOrders, Action onRetry, Action onCancel, Action<Guid> onOrderRemoved,
            Action<Guid> onOrderIssued)
        {
            Show("Нет свободных ячеек", screen =>
                new PlacementRetryViewModel(_logger, screen, orderNumber, trayCount, priorityBoxType, activeOrders,
                    onRetry, onCancel, onOrderRemoved, onOrderIssued, _freeCellsService, _cellSelectionService,
                    _configService));
        }

        /// <inheritdoc />
        public void ShowCellsOverviewDialog()
        {
            Show("Ячейки", screen => new CellsOverviewViewModel(_logger, screen, _freeCellsService));
        }

        /// <inheritdoc />
        public void ShowOrderTypeIgnoreConfigurationDialog(OrderPickupConfig config, Action<OrderPickupConfig> onConfigSaved)
        {
            Show("Игнорируемые типы заказов", screen =>
                new OrderTypeIgnoreConfigurationViewModel(_logger, screen, _operationService, _configService, config,
                    onConfigSaved));
        }

        /// <inheritdoc />
        public void ShowCookingPlaceTypeConfigurationDialog(OrderPickupConfig config, Action<OrderPickupConfig> onConfigSaved)
        {
            Show("Места приготовления", screen =>
                new CookingPlacesConfigurationViewModel(_logger, screen, _operationService, _configService, config,
                    onConfigSaved));
        }

        /// <inheritdoc />
        public void ShowBusinessLunchBoxConfigurationDialog(OrderPickupConfig config, Action<OrderPickupConfig> onConfigSaved)
        {
            Show("Боксы бизнес-ланча", screen =>
                new BusinessLunchBoxConfigurationViewModel(_logger, screen, _operationService, _configService, config,
                    onConfigSaved));
        }

        /// <summary>
        /// Posts the window creation to the UI dispatcher; a failure there is logged, never thrown to
        /// the caller.
        /// </summary>
        private void Show<TViewModel>(string title, Func<AppRouterScreen, TViewModel> createViewModel)
            where TViewModel : class, IRoutableViewModel
        {
            _logger.Information("Открывается окно «{Title:l}»", title);
            try
            {
                // This overload is the one Mono's WindowsBase implements as well.
                _uiDispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    try
                    {
                        ShowWindow(title, createViewModel);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "Не удалось открыть окно «{Title:l}»", title);
                    }
                }));
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Не удалось передать открытие окна «{Title:l}» в UI-поток", title);
            }
        }

        /// <summary>
        /// Runs on the UI dispatcher. The window and the screen come first, so the view model can
        /// reach its window from its constructor. Never inlined: it holds the service's WPF code.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ShowWindow<TViewModel>(string title, Func<AppRouterScreen, TViewModel> createViewModel)
            where TViewModel : class, IRoutableViewModel
        {
            // The view is found before the view model is built, so a missing view leaves no view
            // model (and no timer or subscription of it) behind.
            var view = Locator.Current.GetService<IViewFor<TViewModel>>()
                ?? throw new InvalidOperationException($"Нет представления для {typeof(TViewModel).Name}");

            var window = new DialogWindow { Title = title };
            // A view model may close its window from its constructor (the retry dialog does when
            // cells are already free); such a window is not shown.
            var closed = false;
            window.Closed += (_, _) => closed = true;
            var screen = new AppRouterScreen(window);
            var viewModel = createViewModel(screen);
            screen.Router.NavigationStack.Add(viewModel);
            if (closed)
            {
                return;
            }

            view.ViewModel = viewModel;
            window.Content = view;
            window.Show();
        }
    }
}
