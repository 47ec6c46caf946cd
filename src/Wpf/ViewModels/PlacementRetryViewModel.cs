/*
 * Drives the window shown when no free cells are available for an order. It lists the active
 * orders, shows how full each box is and keeps checking whether cells have freed up. The
 * constructor stores the callbacks and services, builds the order list and the four commands,
 * starts a three-second DispatcherTimer and runs one status update straight away. Each update
 * rewrites BoxesStatus from the configuration and the free-cell list, then asks the cell selection
 * service for cells; a non-empty result invokes the retry callback and closes the window, exactly
 * as the Retry command does. Marking an order removed or issued reports its id to the caller and
 * drops it from Orders. Close stops the timer, closes the host view and disposes the command error
 * subscriptions, all on the view's dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Disposables;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Models.Configs;
using Plugin.App.Models.Placement;
using Plugin.App.Wpf.Views;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.ViewModels;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Serilog;
using Splat;
using ILogger = Serilog.ILogger;

namespace Plugin.App.Wpf.ViewModels;

/// <summary>
/// ViewModel окна отсутствия свободных ячеек: показывает занятость боксов и активные заказы,
/// позволяет повторить поиск ячеек или прервать выдачу.
/// </summary>
public class PlacementRetryViewModel : ReactiveObject, IRoutableViewModel
{
    /// <summary>
    /// Holds the ThrownExceptions subscriptions of the four commands; they are disposed together in
    /// Close.
    /// </summary>
    private readonly CompositeDisposable _disposables;
    private readonly ILogger _logger;
    /// <summary>
    /// Caller-supplied callbacks; every call site uses ?.Invoke, so a null callback is simply
    /// skipped.
    /// </summary>
    private readonly Action _onRetry;
    private readonly Action _onCancel;
    private readonly Action<Guid> _onOrderRemoved;
    private readonly Action<Guid> _onOrderIssued;
    private readonly IFreeCellsService _freeCellsService;
    private readonly ICellSelectionService _cellSelectionService;
    private readonly RemoteConfigurationService<OrderPickupConfig> _configService;
    /// <summary>
    /// Created without an explicit dispatcher, so it ticks on the constructing thread's dispatcher;
    /// each Tick runs UpdateCellsInfoAndAutoRetry.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _timer;
    [Reactive] public string OrderNumber { get; set; }
    [Reactive] public int TrayCount { get; set; }
    [Reactive] public BoxType PriorityBoxType { get; set; }
    /// <summary>
    /// Multi-line text with one line per configured box, rebuilt on every update; it holds a notice
    /// instead when configuration is missing.
    /// </summary>
    [Reactive] public string BoxesStatus { get; set; }
    /// <summary>
    /// Dispatcher of the host screen's view; Close marshals its window work onto it.
    /// </summary>
    public System.Windows.Threading.Dispatcher Dispatcher => (HostScreen as AppRouterScreen).View.Dispatcher;

    /// <summary>
    /// Конструктор, который вызывается при создании экземпляра ViewModel.
    /// </summary>
    public PlacementRetryViewModel(
        ILogger logger,
        IScreen screen,
        string orderNumber,
        int trayCount,
        BoxType priorityBoxType,
        List<OverdueOrderInfo> activeOrders,
        Action onRetry,
        Action onCancel,
        Action<Guid> onOrderRemoved,
        Action<Guid> onOrderIssued,
        IFreeCellsService freeCellsService,
        ICellSelectionService cellSelectionService,
        RemoteConfigurationService<OrderPickupConfig> configService) : base()
    {
        _logger = logger;
        _onRetry = onRetry;
        _onCancel = onCancel;
        _onOrderRemoved = onOrderRemoved;
        _onOrderIssued = onOrderIssued;
        _freeCellsService = freeCellsService;
        _cellSelectionService = cellSelectionService;
        _configService = configService;
        HostScreen = screen;
        OrderNumber = orderNumber;
        TrayCount = trayCount;
        PriorityBoxType = priorityBoxType;
        // A null activeOrders gives an empty list; each info is wrapped in an item view model that
        // the mark commands receive and remove.
        Orders = new ObservableCollection<OverdueOrderItemViewModel>((activeOrders ?? new List<OverdueOrderInfo>()).Select(o => new OverdueOrderItemViewModel(o)));

        // Команды
        RetryCommand = ReactiveCommand.Create(Retry);
        CancelCommand = ReactiveCommand.Create(Cancel);
        MarkAsRemovedCommand = ReactiveCommand.Create<OverdueOrderItemViewModel>(MarkAsRemoved);
        MarkAsIssuedCommand = ReactiveCommand.Create<OverdueOrderItemViewModel>(MarkAsIssued);

        // Подписка на ошибки команд
        var disposables = new CompositeDisposable();
        // Subscribing to ThrownExceptions keeps a handler's exception away from ReactiveUI's
        // default handler; here it is only logged.
        disposables.Add(RetryCommand.ThrownExceptions.Subscribe(ex => _logger.Error(ex, "Ошибка при повторе поиска ячеек")));
        disposables.Add(CancelCommand.ThrownExceptions.Subscribe(ex => _logger.Error(ex, "Ошибка при прерывании выдачи")));
        disposables.Add(MarkAsRemovedCommand.ThrownExceptions.Subscribe(ex => _logger.Error(ex, "Ошибка при отметке заказа как убран")));
        disposables.Add(MarkAsIssuedCommand.ThrownExceptions.Subscribe(ex => _logger.Error(ex, "Ошибка при отметке заказа как выдан")));

        _disposables = disposables;

        // Starts ticking at once, every three seconds, until Close or the window's closing stops it.
        _timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3), IsEnabled = true };
        _timer.Tick += (_, _) => UpdateCellsInfoAndAutoRetry();
        // Closing the window by its own close button stops the timer too.
        if ((HostScreen as AppRouterScreen)?.View is { } window) window.Closed += (_, _) => _timer.Stop();
        // The first update runs immediately, so the status text is filled and an auto-retry can
        // happen before the first three-second tick.
        UpdateCellsInfoAndAutoRetry();
    }

    /// <summary>
    /// URL сегмента, используемый ReactiveUI для маршрутизации.
    /// </summary>
    public string UrlPathSegment => nameof(PlacementRetryViewModel);

    /// <summary>
    /// Ссылка на родительский экран.
    /// </summary>
    public IScreen HostScreen { get; }

    /// <summary>
    /// Список заказов.
    /// </summary>
    public ObservableCollection<OverdueOrderItemViewModel> Orders { get; }

    #region Commands

    /// <summary>
    /// Команда для повтора поиска ячеек.
    /// </summary>
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> RetryCommand { get; }

    /// <summary>
    /// Команда для прерывания выдачи.
    /// </summary>
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> CancelCommand { get; }

    /// <summary>
    /// Команда для отметки заказа как убран.
    /// </summary>
    public ReactiveCommand<OverdueOrderItemViewModel, System.Reactive.Unit> MarkAsRemovedCommand { get; }

    /// <summary>
    /// Команда для отметки заказа как выдан.
    /// </summary>
    public ReactiveCommand<OverdueOrderItemViewModel, System.Reactive.Unit> MarkAsIssuedCommand { get; }

    #endregion

    #region Command Handlers

    /// <summary>
    /// A null parameter is ignored. The removed callback gets the order id first, then the item is
    /// dropped from Orders.
    /// </summary>
    private void MarkAsRemoved(OverdueOrderItemViewModel? orderItem)
    {
        if (orderItem is null)
        {
            return;
        }
        _logger.Information("В окне отсутствия свободных ячеек заказ {OrderNumber} отмечен как убран", orderItem.OrderNumber);
        _onOrderRemoved?.Invoke(orderItem.OrderId);

        Orders.Remove(orderItem);
    }

    /// <summary>
    /// Same flow as MarkAsRemoved, but reports through the issued callback.
    /// </summary>
    private void MarkAsIssued(OverdueOrderItemViewModel? orderItem)
    {
        if (orderItem is null)
        {
            return;
        }
        _logger.Information("В окне отсутствия свободных ячеек заказ {OrderNumber} отмечен как выдан", orderItem.OrderNumber);
        _onOrderIssued?.Invoke(orderItem.OrderId);

        Orders.Remove(orderItem);
    }

    /// <summary>
    /// Runs once from the constructor and then on every timer tick. Any exception is logged and
    /// swallowed, so the timer keeps running and the next tick tries again.
    /// </summary>
    private void UpdateCellsInfoAndAutoRetry()
    {
        try
        {
            var config = _configService.Get();
            // Without configuration the box loop has no bounds, so the status shows a notice and
            // this tick also skips the auto-retry.
            if (config == null)
            {
                BoxesStatus = "Конфигурация термобоксов не задана.";
                return;
            }

            // A null result counts as no free cells, so every box then shows zero free.
            var free = _freeCellsService.CalculateFreeCells() ?? [];

            // Свободные и занятые ячейки по каждому боксу из конфигурации
            var sb = new System.Text.StringBuilder();
            // Boxes are numbered 1 to BoxCount. Example: BoxCount 2, CellCountPerBox 10 and three
            // free cells in box 1 give "Бокс 1: свободно 3, занято 7" and "Бокс 2: свободно 0,
            // занято 10" on separate lines.
            for (var cabinetNum = 1; cabinetNum <= config.BoxCount; cabinetNum++)
            {
                var totalPerBox = config.CellCountPerBox;
                var freePerBox = free.Count(c => c.CabinetNum == cabinetNum);
                // Clamped at zero: if 12 free cells report box 1 while the config says 10 per box,
                // occupied shows 0 instead of -2.
                var occupiedPerBox = Math.Max(0, totalPerBox - freePerBox);
                // A line break goes before every entry except the first, so the text has no
                // trailing newline.
                if (sb.Length > 0) sb.AppendLine();
                sb.AppendFormat("Бокс {0}: свободно {1}, занято {2}", cabinetNum, freePerBox, occupiedPerBox);
            }
            BoxesStatus = sb.ToString();
            // Авто-повтор: пробуем найти ячейки; если найдены — автоматически запускаем выдачу
            var cells = _cellSelectionService.FindOptimalCells(TrayCount, PriorityBoxType);
            if (cells != null && cells.Count > 0)
            {
                _logger.Information(
                    "Автоповтор поиска ячеек: найдены ячейки для заказа {OrderNumber} (подносов: {TrayCount}). Переключаемся в сценарий выдачи.",
                    OrderNumber, TrayCount);
                // Same sequence as Retry: callback first, then Close stops the timer so no further
                // tick starts another update.
                _onRetry?.Invoke();
                Close();
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Ошибка при автообновлении статуса ячеек для заказа {OrderNumber}", OrderNumber);
        }
    }
    private void Retry()
    {
        _logger.Information("Пользователь выбрал повторить поиск ячеек для заказа {OrderNumber}", OrderNumber);
        _onRetry?.Invoke();
        Close();
    }

    /// <summary>
    /// Reports cancellation through the callback and closes; the timer is stopped inside Close.
    /// </summary>
    private void Cancel()
    {
        _logger.Information("Пользователь выбрал прервать выдачу для заказа {OrderNumber}", OrderNumber);
        _onCancel?.Invoke();
        Close();
    }

    #endregion

    /// <summary>
    /// Runs synchronously on the view's dispatcher, so it works the same from a command or a timer
    /// tick. The timer is stopped before the window closes.
    /// </summary>
    private void Close()
    {
        Dispatcher.Invoke(() =>
        {
            _timer.Stop();
            // Получаем окно через HostScreen (AppRouterScreen) и закрываем его
            (HostScreen as AppRouterScreen).View.Close();
            // Disposed only after the window has closed, so an error while closing still reaches
            // the command's error logging.
            _disposables.Dispose();
        });
    }
}
