/*
 * Drives the window where the user chooses how many trays, from 1 to 6, an order needs, while
 * watching for changes to the same order that arrive from outside. A valid choice stops the
 * external-change subscription, passes the count to the caller and closes the window. If the
 * optional external stream first reports this order with at least one placement cell, selection is
 * disabled, the box and cell texts are filled, and a one-second countdown from the configured
 * delay closes the window at zero. The _isClosing flag, set in Close, makes later closes,
 * readiness logging and external updates do nothing. The debug command returns at once while
 * IsDebugBuild is false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Autofac;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.App.Models.Placement;
using Plugin.App.Wpf.Views;
using Plugin.Sdk.Wpf.ViewModels;
using Plugin.Sdk.Services;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Serilog;
using Splat;
using ILogger = Serilog.ILogger;

namespace Plugin.App.Wpf.ViewModels;

/// <summary>
/// ViewModel для окна выбора количества подносов.
/// </summary>
public class TrayCountSelectionViewModel : ReactiveObject, IRoutableViewModel
{
    /// <summary>
    /// Holds the command error subscriptions, the external-change subscription and any countdown;
    /// Close disposes all of them together.
    /// </summary>
    private readonly CompositeDisposable _disposables;
    private readonly ILogger _logger;
    private readonly Action<int> _onTrayCountSelected;
    private readonly RemoteConfigurationService<OrderPickupConfig> _configService;
    /// <summary>
    /// Null when no stream was passed or after StopListeningToExternalOrderChanges. It is kept
    /// separately so listening can end before Close.
    /// </summary>
    private IDisposable? _baseOrderChangedSubscription;
    /// <summary>
    /// Set once by Close and never reset. After that, Close, NotifyUiReadyForInteraction and
    /// HandleExternalOrderChange return at once.
    /// </summary>
    private bool _isClosing;

    /// <summary>
    /// Идентификатор базового заказа.
    /// </summary>
    public Guid OrderId { get; }

    /// <summary>
    /// Номер заказа (базового).
    /// </summary>
    [Reactive] public string OrderNumber { get; set; }

    /// <summary>
    /// Доступен ли выбор количества подносов.
    /// </summary>
    [Reactive] public bool CanSelectTrayCount { get; set; }

    /// <summary>
    /// Сообщение об обновлении заказа извне.
    /// </summary>
    [Reactive] public string ExternalUpdateMessage { get; set; }

    /// <summary>
    /// Информация о боксе, в котором находятся ячейки (из внешних данных).
    /// </summary>
    [Reactive] public string ExternalBoxText { get; set; }

    /// <summary>
    /// Информация о ячейках, в которых находятся подносы заказа (из внешних данных).
    /// </summary>
    [Reactive] public string ExternalCellsText { get; set; }

    /// <summary>
    /// Обратный отсчет до автозакрытия окна после внешнего изменения (секунды).
    /// </summary>
    [Reactive] public int ExternalCloseCountdownSeconds { get; set; }

    /// <summary>
    /// Dispatcher, используемый для вызова UI-потока.
    /// </summary>
    public System.Windows.Threading.Dispatcher Dispatcher => (HostScreen as AppRouterScreen).View.Dispatcher;

    /// <summary>
    /// Конструктор, который вызывается при создании экземпляра ViewModel.
    /// </summary>
    /// <param name="logger">Логгер.</param>
    /// <param name="screen">Экран маршрутизации.</param>
    /// <param name="orderId">Идентификатор базового заказа.</param>
    /// <param name="orderNumber">Номер заказа.</param>
    /// <param name="onTrayCountSelected">Обработчик события выбора количества подносов.</param>
    /// <param name="configService">Сервис для чтения конфигурации (используется напрямую для получения свежих данных).</param>
    public TrayCountSelectionViewModel(
        ILogger logger,
        IScreen screen,
        Guid orderId,
        string orderNumber,
        Action<int> onTrayCountSelected,
        IObservable<(Guid orderId, List<PlacementCell> placementCells)>? baseOrderChangedFromOutside,
        RemoteConfigurationService<OrderPickupConfig> configService) : base()
    {
        _logger = logger;
        _onTrayCountSelected = onTrayCountSelected;
        _configService = configService;
        HostScreen = screen;
        OrderId = orderId;
        OrderNumber = orderNumber;
        // Selection starts enabled; only an accepted external change turns it off.
        CanSelectTrayCount = true;
        ExternalUpdateMessage = string.Empty;

        // Команды
        SelectTrayCountCommand = ReactiveCommand.Create<object>(SelectTrayCount);
        DebugSimulateExternalChangeCommand = ReactiveCommand.Create(DebugSimulateExternalChange);

        // Подписка на ошибки команд
        var disposables = new CompositeDisposable();
        disposables.Add(SelectTrayCountCommand.ThrownExceptions.Subscribe(ex => _logger.Error(ex, "Ошибка при выборе количества подносов")));
        disposables.Add(DebugSimulateExternalChangeCommand.ThrownExceptions.Subscribe(ex => _logger.Error(ex, "Ошибка debug-симуляции внешнего изменения заказа")));

        _disposables = disposables;

        // Subscribed last, after _disposables is assigned, because the new subscription is added
        // to it.
        SubscribeToExternalOrderChanges(baseOrderChangedFromOutside);
    }

    /// <summary>
    /// URL сегмента, используемый ReactiveUI для маршрутизации.
    /// </summary>
    public string UrlPathSegment => nameof(TrayCountSelectionViewModel);

    /// <summary>
    /// Ссылка на родительский экран.
    /// </summary>
    public IScreen HostScreen { get; }

    /// <summary>
    /// Constant false, so DebugSimulateExternalChange returns before doing anything.
    /// </summary>
    public bool IsDebugBuild => false;
    /// <summary>
    /// Only logs readiness. It does nothing once closing has begun, and a logging failure is
    /// downgraded to a warning.
    /// </summary>
    internal void NotifyUiReadyForInteraction()
    {
        if (_isClosing)
        {
            return;
        }
        try
        {
            _logger.Information(
                "Форма выбора количества подносов для заказа полностью готова к взаимодействию. OrderId={OrderId}, OrderNumber={OrderNumber}, CanSelectTrayCount={CanSelectTrayCount}",
                OrderId,
                OrderNumber,
                CanSelectTrayCount);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Не удалось записать диагностику готовности формы выбора количества подносов для заказа {OrderId}", OrderId);
        }
    }

    #region Commands

    /// <summary>
    /// Команда для выбора количества подносов.
    /// </summary>
    public ReactiveCommand<object, System.Reactive.Unit> SelectTrayCountCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> DebugSimulateExternalChangeCommand { get; }

    #endregion

    #region Command Handlers

    /// <summary>
    /// The parameter may be an int or a numeric string such as "3". Anything else, or a value
    /// outside 1 to 6, is logged as a warning and the window stays open.
    /// </summary>
    private void SelectTrayCount(object parameter)
    {
        int trayCount;
        if (parameter is int intValue)
        {
            trayCount = intValue;
        }
        else if (parameter is string stringValue && int.TryParse(stringValue, out var parsedValue))
        {
            trayCount = parsedValue;
        }
        else
        {
            _logger.Warning("Некорректный параметр для выбора количества подносов: {Parameter}", parameter);
            return;
        }

        if (trayCount < 1 || trayCount > 6)
        {
            _logger.Warning("Некорректное количество подносов: {TrayCount}", trayCount);
            return;
        }

        _logger.Information("Нажата кнопка выбора количества подносов. OrderId={OrderId}, OrderNumber={OrderNumber}, TrayCount={TrayCount}", OrderId, OrderNumber, trayCount);

        // Listening stops before the callback, so an external update arriving meanwhile cannot
        // start the countdown for an order already handed to the caller.
        StopListeningToExternalOrderChanges();
        _onTrayCountSelected?.Invoke(trayCount);
        Close();
    }

    /// <summary>
    /// When enabled, it resolves services from the Splat locator's Autofac scope, rewrites the
    /// order's placement data and refreshes the occupancy snapshot. A missing dependency, a missing
    /// order or a failed write logs a warning and stops.
    /// </summary>
    private void DebugSimulateExternalChange()
    {
        if (!IsDebugBuild)
        {
            return;
        }

        var scope = Locator.Current?.GetService(typeof(ILifetimeScope)) as ILifetimeScope;
        if (scope == null)
        {
            _logger.Warning("Debug-симуляция внешнего изменения: не удалось получить ILifetimeScope");
            return;
        }

        var operationService = scope.ResolveOptional<IOperationService>();
        var externalDataService = scope.ResolveOptional<IPlacementExternalDataService>();
        if (operationService == null || externalDataService == null)
        {
            _logger.Warning("Debug-симуляция внешнего изменения: не удалось получить зависимости из ILifetimeScope");
            return;
        }

        var baseOrder = operationService.GetOrderById(OrderId);
        if (baseOrder == null)
        {
            _logger.Warning("Debug-симуляция внешнего изменения: не найден базовый заказ {OrderId}", OrderId);
            return;
        }

        var existing = externalDataService.ReadPlacementData(baseOrder);
        var placementCells = existing?.Cells?.ToList();
        if (placementCells == null || placementCells.Count == 0)
        {
            // Used when the order has no stored cells: a single cell, cabinet 1, number 1.
            placementCells = [new PlacementCell { CabinetNum = 1, Num = 1 }];
        }

        if (!externalDataService.WritePlacementData(baseOrder, placementCells))
        {
            _logger.Warning("Debug-симуляция внешнего изменения: не удалось записать external data для заказа {OrderId}", OrderId);
            return;
        }

        var freeCellsService = scope.ResolveOptional<IFreeCellsService>();
        // A failure to refresh the occupancy snapshot is only logged; the placement data already
        // written stays in place.
        try
        {
            freeCellsService.RefreshOccupancySnapshotForBaseOrder(baseOrder);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Debug-симуляция: не удалось обновить кэш занятости для заказа {OrderId}", OrderId);
        }

        _logger.Information("Debug-симуляция внешнего изменения выполнена для заказа {OrderId}", OrderId);
    }

    /// <summary>
    /// With a null stream there is no external watching, and the window closes itself only after a
    /// selection.
    /// </summary>
    private void SubscribeToExternalOrderChanges(IObservable<(Guid orderId, List<PlacementCell> placementCells)>? baseOrderChangedFromOutside)
    {
        if (baseOrderChangedFromOutside == null)
        {
            return;
        }

        // Stream errors are logged. The subscription is also added to _disposables so that Close
        // ends it.
        _baseOrderChangedSubscription = baseOrderChangedFromOutside.Subscribe(
            HandleExternalOrderChange,
            ex => _logger.Error(ex, "Ошибка в потоке внешних изменений базового заказа"));

        _disposables.Add(_baseOrderChangedSubscription);
    }

    private void HandleExternalOrderChange((Guid orderId, List<PlacementCell> placementCells) update)
    {
        // Updates are ignored once closing has begun, after an earlier external change disabled
        // selection, or when they concern another order.
        if (_isClosing || !CanSelectTrayCount || update.orderId != OrderId)
        {
            return;
        }

        // An update with no placement cells is ignored and listening continues.
        if (update.placementCells == null || update.placementCells.Count == 0)
        {
            return;
        }

        // Unsubscribes before the UI work so that no second update can restart the countdown.
        StopListeningToExternalOrderChanges();
        var displayData = BuildExternalUpdateMessage(update.placementCells);

        _logger.Information("Окно выбора количества подносов прерывает сценарий выдачи для заказа {OrderId}, так как заказ был изменен извне", OrderId);

        // The stream's thread is not known, so the bound properties and the countdown start are
        // set on the view's dispatcher.
        Dispatcher.Invoke(() =>
        {
            CanSelectTrayCount = false;
            ExternalUpdateMessage = displayData.message;
            ExternalBoxText = displayData.boxText;
            ExternalCellsText = displayData.cellsText;
            var closeDelaySeconds = GetTraySelectionCloseDelaySeconds();
            ExternalCloseCountdownSeconds = closeDelaySeconds;

            // Take limits the ticks to the delay. Example: a delay of 4 shows 4, then 3, 2, 1, 0
            // at one-second steps, and Close runs on the fourth tick, about four seconds in.
            var countdownSubscription = Observable
                .Interval(TimeSpan.FromSeconds(1))
                .Take(closeDelaySeconds)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(_ =>
                {
                    ExternalCloseCountdownSeconds = Math.Max(0, ExternalCloseCountdownSeconds - 1);
                    if (ExternalCloseCountdownSeconds <= 0)
                    {
                        Close();
                    }
                });
            // Added to _disposables so that disposal in Close stops the countdown.
            _disposables.Add(countdownSubscription);
        });
    }

    /// <summary>
    /// Falls back to 4 seconds when the config is missing, its value is zero or negative, or
    /// reading it throws.
    /// </summary>
    private int GetTraySelectionCloseDelaySeconds()
    {
        try
        {
            var config = _configService?.Get();
            if (config == null)
            {
                return 4;
            }

            return config.TraySelectionCloseDelaySeconds > 0
                ? config.TraySelectionCloseDelaySeconds
                : 4;
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Не удалось получить значение задержки закрытия окна выбора подносов из конфигурации. Используется значение по умолчанию");
            return 4;
        }
    }

    /// <summary>
    /// The box number comes from the first cell only, and cell numbers are sorted ascending.
    /// Example: cells (cabinet 2, 7) and (cabinet 2, 3) give "В боксе №2" and "В ячейках №3, №7".
    /// On an exception the same message is returned with the dash placeholders.
    /// </summary>
    private (string message, string boxText, string cellsText) BuildExternalUpdateMessage(List<PlacementCell> placementCells)
    {
        try
        {
            var boxText = "В боксе №-";
            var cellsText = "В ячейках -";
            if (placementCells is { Count: > 0 })
            {
                var boxNum = placementCells[0].CabinetNum;
                var cellNums = string.Join(", ", placementCells
                    .OrderBy(c => c.Num)
                    .Select(c => $"№{c.Num}"));
                boxText = $"В боксе №{boxNum}";
                cellsText = "В ячейках " + cellNums;
            }

            var message = $"Заказ №{OrderNumber} уже обработан другим сборщиком";
            return (message, boxText, cellsText);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Не удалось собрать данные по ячейкам для заказа {OrderId} после внешнего изменения", OrderId);
            return ($"Заказ №{OrderNumber} уже обработан другим сборщиком", "В боксе №-", "В ячейках -");
        }
    }

    /// <summary>
    /// Clearing the field makes repeated calls do nothing.
    /// </summary>
    private void StopListeningToExternalOrderChanges()
    {
        _baseOrderChangedSubscription?.Dispose();
        _baseOrderChangedSubscription = null;
    }

    #endregion

    /// <summary>
    /// The flag is set before dispatching, so a second call from the countdown or a selection
    /// returns at once. Invoke blocks until the view has closed and the subscriptions are disposed.
    /// </summary>
    private void Close()
    {
        if (_isClosing)
        {
            return;
        }

        _isClosing = true;

        Dispatcher.Invoke(() =>
        {
            (HostScreen as AppRouterScreen).View.Close();
            // Disposed only after the window has closed, so an error while closing still reaches
            // the command's error logging.
            _disposables.Dispose();
        });
    }
}
