/*
 * Decides when a cooked kitchen order should be placed into pickup cells, and runs that placement.
 * Kitchen order change events are filtered, then debounced per base order. A chain of checks in
 * TryBuildTrayCountSelectionDialogContext either stops the event or opens a tray count dialog. The
 * chosen tray count leads to a cell search, to writing placement data on the order, to a
 * background check print and to auto-serve registration. If no cells are free, a retry dialog
 * lists the orders that occupy cells, so they can be removed or issued. Two id sets let a user
 * action mark the next event to skip, and a cached flag limits how often the placement hint
 * appears.
 */
using LazyCache;
using Plugin.App.Extensions;
using Plugin.App.Helpers;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Attributes;
using Resto.Front.Api.Data.Organization;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.Interfaces;
using Resto.Front.Api.Data.Orders;
using Serilog;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Kitchen;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Security;
using Plugin.App.Models;
using Plugin.App.Models.Placement;

namespace Plugin.App.Handlers;

/// <summary>
/// Only the kitchen-order subscription is owned here, through _disposables, and Dispose ends it.
/// The other callbacks are handed to dialogs and run when the user acts on them.
/// </summary>
[Precreation]
public class KitchenOrderChangedHandler : IEventsHandler, IDisposable
{
    /// <summary>
    /// The key is global rather than per order, so one flag covers every order. While it is set,
    /// already-placed orders get only the warning notification and not the hint.
    /// </summary>
    private const string PlacementShownCacheKey = "PlacementAlreadyShown";

    private readonly ILogger _logger;
    private readonly IOperationService _operationService;
    private readonly INotificationService _notificationService;
    private readonly IViewService _viewService;
    private readonly IDialogService _dialogService;
    private readonly IAutoServeService _autoServeService;
    private readonly ICellSelectionService _cellSelectionService;
    private readonly IPlacementExternalDataService _placementExternalDataService;
    private readonly IPlacementCheckPrinterService _placementCheckPrinterService;
    private readonly IOverdueOrdersService _overdueOrdersService;
    private readonly IOrderServeService _orderServeService;
    private readonly ITransportApiService _transportApiService;
    private readonly ICredentials _credentials;
    private readonly IAppCache _appCache;
    private readonly RemoteConfigurationService<OrderPickupConfig> _configService;
    private readonly CompositeDisposable _disposables = new();
    /// <summary>
    /// Holds kitchen order ids whose status OnCancelPlacement reverted. The next change event for
    /// such an id is dropped once, and the id is removed when that happens.
    /// </summary>
    private readonly HashSet<Guid> _kitchenOrdersWithCancelledPlacement = new();
    /// <summary>
    /// Holds base order ids that ProcessPlacement has just placed. The first later event for that
    /// base order that gets as far as the suppression check is dropped, and the id is then removed.
    /// </summary>
    private readonly HashSet<Guid> _baseOrdersWithSuppressedNextChange = new();
    private readonly IFreeCellsService _freeCellsService;

    /// <summary>
    /// The constructor creates the Rx subscription, so events start arriving as soon as the handler
    /// exists. Per base order, each burst is reduced to its last event once 175 ms pass with no new
    /// event. Example: events for one base order at 0, 100 and 200 ms give a single callback at
    /// about 375 ms that carries the 200 ms event. Bursts for different base orders are throttled
    /// separately. ObserveOn moves the callback, and the dialogs it opens, onto the ReactiveUI main
    /// thread scheduler.
    /// </summary>
    public KitchenOrderChangedHandler(
        ILogger logger,
        IOperationService operationService,
        INotificationService notificationService,
        IViewService viewService,
        IAutoServeService autoServeService,
        ICellSelectionService cellSelectionService,
        IPlacementExternalDataService placementExternalDataService,
        IPlacementCheckPrinterService placementCheckPrinterService,
        IOverdueOrdersService overdueOrdersService,
        IOrderServeService orderServeService,
        ITransportApiService transportApiService,
        ICredentials credentials,
        IAppCache appCache,
        RemoteConfigurationService<OrderPickupConfig> configService,
        IDialogService dialogService,
        IFreeCellsService freeCellsService)
    {
        _logger = logger;
        _operationService = operationService;
        _notificationService = notificationService;
        _viewService = viewService;
        _autoServeService = autoServeService;
        _cellSelectionService = cellSelectionService;
        _placementExternalDataService = placementExternalDataService;
        _placementCheckPrinterService = placementCheckPrinterService;
        _overdueOrdersService = overdueOrdersService;
        _orderServeService = orderServeService;
        _transportApiService = transportApiService;
        _credentials = credentials;
        _appCache = appCache;
        _configService = configService;
        _dialogService = dialogService;
        _freeCellsService = freeCellsService;

        // Батчинг реактивных событий для уменьшения количества сценариев обработки:
        // События с одинаковым BaseOrderId в течение 175 мс объединяются, 
        // обрабатывается только последнее. Это сохраняет реактивность (~175-350 мс задержка)
        // но значительно уменьшает количество срабатываний сценария.

        _disposables.Add(
            _notificationService.KitchenOrderChanged
                .Where(args => args.Entity != null && args.Entity.BaseOrderId != Guid.Empty) // Фильтр: только события с валидным BaseOrderId
                // Группировка по BaseOrderId для батчинга; группа закрывается после 175 мс тишины, чтобы не копить группы
                .GroupByUntil(args => args.Entity.BaseOrderId, group => group.Throttle(TimeSpan.FromMilliseconds(175)))
                .SelectMany(orderStream => orderStream
                    .Throttle(TimeSpan.FromMilliseconds(175)) // 175 мс окно для сбора дубликатов
                ) // Объединение обратно в один поток (берется последнее событие)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(OnKitchenOrderChanged));
    }

    /// <summary>
    /// Disposing the composite unsubscribes from KitchenOrderChanged. The order stream given to the
    /// tray dialog is not added to it.
    /// </summary>
    public void Dispose()
    {
        _disposables?.Dispose();
    }

    /// <summary>
    /// Stores the string form of true, not a bool, with a 90-minute lifetime. It is called when a
    /// hint is shown for an already-placed order, and at the start of every ProcessPlacement call.
    /// </summary>
    private void SetPlacementShown()
    {
        _appCache.Add(PlacementShownCacheKey, true.ToString(), 90.Minutes());
    }

    /// <summary>
    /// The result is true only while the cached string equals the string form of true. A missing or
    /// expired entry comes back as null and gives false.
    /// </summary>
    private bool IsPlacementShown()
    {
        var result = _appCache.Get<string>(PlacementShownCacheKey);
        return result == true.ToString();
    }

    /// <summary>
    /// Works in two steps. It first collects the BaseOrderItemId of each kitchen item whose status
    /// is exactly Processed. It then walks the root items of the order, skipping any item whose Id
    /// is not in that list. A product matches on its cooking place type Id. A compound matches on
    /// its primary component, or on its secondary component when that exists. Example: kitchen item
    /// K is Processed with BaseOrderItemId X; order item X is a product whose cooking place type Id
    /// is in AcceptedCookingPlaceIds, so the result is true. The first match returns at once. Items
    /// of any other kind are never matched.
    /// </summary>
    private bool HaveAcceptedCookingPlaces(IOrder order, IKitchenOrder kitchenOrder)
    {
        // 1. Собираем айдишники позиций, которые на кухне в статусе Processed
        var cookingOrderItemIds = kitchenOrder.Items
            .Where(x => x.ProcessingStatus == KitchenOrderItemProcessingStatus.Processed)
            .Select(x => x.BaseOrderItemId)
            .ToList();

        // 2. Читаем конфигурацию принимаемых мест и используем её напрямую для матчинга по Id
        var acceptedCookingPlaceIds = _configService.Get().AcceptedCookingPlaceIds;

        // 3. Обходим каждую из позиций в заказе
        foreach (var item in order.Items)
        {
            // Проверяем, что эта корневая позиция действительно сейчас кухонится
            if (!cookingOrderItemIds.Contains(item.Id))
                continue;

            // Случай А: Позиция-товар (простой салат, батончик)
            if (item is IOrderProductItem product)
            {
                // Matches by cooking place type Id only. A product without a cooking place type
                // never matches.
                if (product.Product.CookingPlaceType != null &&
                    acceptedCookingPlaceIds.Contains(product.Product.CookingPlaceType.Id))
                    return true;
            }
            // Случай Б: Комбо-позиция (бизнес-ланч, набор)
            else if (item is IOrderCompoundItem compound)
            {
                // Если кухонится основной продукт комбо
                if (compound.PrimaryComponent.Product.CookingPlaceType != null &&
                    acceptedCookingPlaceIds.Contains(compound.PrimaryComponent.Product.CookingPlaceType.Id))
                    return true;

                // Если кухонится вторичный продукт комбо (гарнир, напиток и тд)
                if (compound.SecondaryComponent?.Product.CookingPlaceType != null && 
                    acceptedCookingPlaceIds.Contains(compound.SecondaryComponent.Product.CookingPlaceType.Id))
                    return true;
            }
        }

        // Пройдясь по всему дереву заказа, не нашли кухни из конфига.
        // Скорее всего в заказ добавили то, что готовится в баре, на раздаче, или принесли из кондитерки.
        // В любом случае помещать такие заказы не нужно.
        return false;
    }

    /// <summary>
    /// Runs once per throttled event, on the main thread scheduler. Every exception from the checks
    /// or from opening the dialog is caught and logged here, so none of them reaches the Rx
    /// subscription.
    /// </summary>
    private void OnKitchenOrderChanged(EntityChangedEventArgs<IKitchenOrder> args)
    {
        if (args.Entity != null)
        {
            _logger.Information(
                "KitchenOrderChanged: получен callback после группировки/throttle, KitchenOrderId={KitchenOrderId}, BaseOrderId={BaseOrderId}",
                args.Entity.Id,
                args.Entity.BaseOrderId);
        }
        else
        {
            _logger.Information("KitchenOrderChanged: получен callback после группировки/throttle, Entity=null");
        }

        // The inner MeasureExecution call wraps only the context build. The outer call covers the
        // whole handler, including the dialog call.
        DebugHelper.MeasureExecution(() =>
        {
            try
            {
                // Declared outside the lambda because the inner MeasureExecution lambda assigns
                // it.
                TrayCountSelectionDialogContext? trayContext = null;

                DebugHelper.MeasureExecution(
                    () =>
                    {
                        trayContext = TryBuildTrayCountSelectionDialogContext(args);
                    },
                    _logger,
                    nameof(OnKitchenOrderChanged),
                    description: $"KitchenOrderChanged: время выполнения до ShowTrayCountSelectionDialog (KitchenOrderId={args.Entity?.Id})");

                // A null context means a check stopped this event, and nothing is shown. The
                // dialog callback gets the kitchen order, base order and config captured in the
                // context. The stream passed alongside keeps only OrderChanged events for the same
                // base order and throttles them by 500 ms. It then maps each one to its current
                // placement cells. PrepareOutsideOrderPlacementUpdate returns an empty id or no
                // cells on failure or when there is no placement, and the final Where drops those
                // results, so the dialog receives only non-empty cell lists.
                if (trayContext != null)
                {
                    // Поток изменений заказов с данными размещения передается в диалог выбора количества подносов
                    _viewService.ShowTrayCountSelectionDialog(
                    trayContext.BaseOrder.Id,
                    trayContext.BaseOrder.Number.ToString(),
                    trayCount => OnTrayCountSelected(
                        trayContext.KitchenOrder,
                        trayContext.BaseOrder,
                        trayCount,
                        trayContext.Config),
                    _notificationService.OrderChanged
                        .Where(orderArgs => orderArgs.Entity?.Id == trayContext.BaseOrder.Id)
                        .Throttle(TimeSpan.FromMilliseconds(500))
                        .Select(orderArgs => PrepareOutsideOrderPlacementUpdate(orderArgs.Entity))
                        .Where(update => update.BaseOrderId != Guid.Empty && update.Cells != null && update.Cells.Count > 0));
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Ошибка при обработке события изменения кухонного заказа");
            }
        }, _logger, nameof(OnKitchenOrderChanged), description: $"Обработка события изменения кухонного заказа {args.Entity?.Id}");
    }

    /// <summary>
    /// Applies its checks in a fixed order and returns null at the first one that fails. The order
    /// is: cancelled-placement marker, base order lookup, accepted cooking places, ignored order
    /// type, suppression marker, Processed items, closed delivery order, config present, A/B/C
    /// groups, existing placement. Only an order that passes every check and has no placement yet
    /// gets a context. The two markers are consumed only when their check is reached, so moving a
    /// check changes which event eats a marker.
    /// </summary>
    private TrayCountSelectionDialogContext? TryBuildTrayCountSelectionDialogContext(EntityChangedEventArgs<IKitchenOrder> args)
    {
        if (args.Entity == null)
            return null;

        var kitchenOrder = args.Entity;

        // HashSet.Remove returns true only when the id was present, so this both tests and
        // consumes the marker. Example: the user cancels, and the status revert raises a change
        // event, which stops here. The next time the status changes, the kitchen order goes
        // through the checks again.
        if (_kitchenOrdersWithCancelledPlacement.Remove(kitchenOrder.Id))
        {
            _logger.Information(
                "Событие изменения кухонного заказа {KitchenOrderId} проигнорировано, так как ранее была прервана выдача и выполнен откат статуса",
                kitchenOrder.Id);
            return null;
        }

        // Получаем базовый заказ
        var baseOrder = _operationService.GetOrderById(kitchenOrder.BaseOrderId);
        // When the base order is not found, the event is stopped. The cancelled-placement marker
        // has already been checked by this point, but the suppression marker is left as it is.
        if (baseOrder == null)
        {
            _logger.Debug(
                "Кухонный заказ {KitchenOrderId}: базовый заказ {BaseOrderId} не найден. Сценарий выдачи не запускаем",
                kitchenOrder.Id,
                kitchenOrder.BaseOrderId);
            return null;
        }

        // Проверяем, содержит ли заказ блюда из принимаемых мест приготовления
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // The stopwatch is started just before this check, and the time is logged only when the
        // check passes.
        if (!HaveAcceptedCookingPlaces(baseOrder, kitchenOrder))
        {
            _logger.Debug("Событие KitchenOrderChanged завершено. В заказе не было мест приготовления из конфигурации");
            return null;
        }
        // Elapsed seconds are formatted with two decimals, for example 0.03.
        _logger.Information("Поиск соответсвтий мест приготовления по заказу занял {Secs}", sw.Elapsed.TotalSeconds.ToString("F2"));

        // Проверяем, не входит ли заказ в список игнорируемых типов заказов
        var config = _configService.Get();
        // An order with no order type is mapped to Guid.Empty. It is therefore ignored only if
        // OrderTypeIgnoreIds contains Guid.Empty.
        var orderTypeId = baseOrder.OrderType?.Id ?? Guid.Empty;
        if (config.OrderTypeIgnoreIds.Contains(orderTypeId))
        {
            _logger.Debug(
                "Заказ {BaseOrderId} будет проигнорирован, т.к. имеет тип заказа {@OrderType}.",
                baseOrder.Id,
                baseOrder.OrderType);
            return null;
        }

        // Diagnostics are logged only for orders that passed the cooking place and order type
        // checks. The method catches its own exceptions, so a logging failure cannot stop the
        // checks that follow.
        LogOrderStateForKitchenOrderChanged(kitchenOrder, baseOrder);

        // ProcessPlacement adds the id once placement data has been written. Any event that stops
        // at an earlier check leaves the marker in place for a later event.
        if (_baseOrdersWithSuppressedNextChange.Remove(baseOrder.Id))
        {
            _logger.Debug(
                "Пропущен повторный callback KitchenOrderChanged для заказа {OrderNumber} после собственного сценария размещения",
                baseOrder.Number);
            return null;
        }

        // This check is stricter than the cooking place check. Deleted items do not count here,
        // and only the exact Processed status qualifies.
        if (!HasAnyProcessedItems(kitchenOrder))
        {
            _logger.Debug(
                "Кухонный заказ {KitchenOrderId}, заказ {OrderNumber}: нет позиций в статусе Processed. Сценарий выдачи не запускаем",
                kitchenOrder.Id,
                baseOrder.Number);
            return null;
        }

        // Проверяем, является ли заказ закрытым заказом самовывоза (IDeliveryOrder со статусом Closed)
        // Такие заказы не должны обрабатываться плагином.
        if (baseOrder is IDeliveryOrder && baseOrder.Status == OrderStatus.Closed)
        {
            _logger.Debug(
                "Заказ {OrderNumber} является закрытым заказом самовывоза (IDeliveryOrder со статусом Closed) и не обрабатывается плагином. Закрытие заказа не приводит к началу сценария выдачи",
                baseOrder.Number);
            return null;
        }
        // This config instance is the one later used for the group checks, carried in the context,
        // and passed on to auto-serve registration.
        var orderPickupConfig = _configService.Get();
        if (orderPickupConfig == null)
        {
            _logger.Debug(
                "Кухонный заказ {KitchenOrderId}, заказ {OrderNumber}: конфигурация OrderPickupConfig отсутствует. Сценарий выдачи не запускаем",
                kitchenOrder.Id,
                baseOrder.Number);
            return null;
        }

        // An order outside groups A, B and C by this config never reaches the placement or
        // notification steps.
        if (!baseOrder.MatchesAbcGroups(orderPickupConfig))
        {
            _logger.Debug(
                "Кухонный заказ {KitchenOrderId}, заказ {OrderNumber}: заказ не входит в группы A/B/C по текущей конфигурации. Сценарий выдачи не запускаем",
                kitchenOrder.Id,
                baseOrder.Number);
            return null;
        }

        // Reached only when the order has a Processed item and belongs to one of the configured
        // groups.
        _logger.Debug(
            "Кухонный заказ {KitchenOrderId}, заказ {OrderNumber}: обнаружена хотя бы одна позиция в статусе Processed",
            kitchenOrder.Id,
            baseOrder.Number);

        // Если данные размещения есть, прекращаем выполнение и показываем предупреждение
        if (_placementExternalDataService.HasPlacementData(baseOrder))
        {
            // Because the flag is shared by all orders, the hint appears at most once in each
            // 90-minute window, counted from any hint or placement. The warning notification below
            // is shown on every pass.
            if (!IsPlacementShown())
            {
                // Показываем подсказку о размещении, если она ещё не показывалась
                _viewService.ShowPlacementHint(
                    baseOrder.Number.ToString(),
                    _placementExternalDataService.ReadPlacementData(baseOrder)?.Cells);
                // Setting the flag here means a burst of events for already-placed orders does not
                // open a stack of hint windows.
                SetPlacementShown();
            }
            
            // Если данные уже есть (размещение уже происходило), показываем предупреждение об этом
            var placement = _placementExternalDataService.ReadPlacementData(baseOrder);
            
            // Accepts a null placement or a placement without cells, and then shows a text saying
            // no cells are given.
            ShowAlreadyPlacedNotification(baseOrder, placement);
            
            // Регистрация автоподачи для групп B и C должна выполняться отдельно
            // даже если заказ уже был размещён ранее — иначе он может никогда не попасть на автосервер.
            RegisterAutoServeIfNeeded(kitchenOrder, baseOrder, orderPickupConfig);

            // Returning null after this log means no tray dialog opens for an order that already
            // has placement data.
            _logger.Information(
                "Кухонный заказ {KitchenOrderId}, заказ {OrderNumber}: размещение уже существует в external data. Показано уведомление 'Заказ уже размещен'",
                kitchenOrder.Id,
                baseOrder.Number);
            return null;
        }

        // Если данных размещения еще нет, покажем диалог для выбора количества подносов
        _logger.Information(
            "Кухонный заказ {KitchenOrderId} (базовый заказ {BaseOrderId}, номер {OrderNumber}) стал 'Собран'. Инициируем процесс размещения",
            kitchenOrder.Id,
            baseOrder.Id,
            baseOrder.Number);
        
        // The context keeps the config read above, so the dialog callback uses that snapshot even
        // if the remote config changes while the dialog is open.
        return new TrayCountSelectionDialogContext(kitchenOrder, baseOrder, orderPickupConfig);
    }

    /// <summary>
    /// Выводит детальную диагностику состояния заказа при изменении кухонного заказа.
    /// </summary>
    private void LogOrderStateForKitchenOrderChanged(
        IKitchenOrder kitchenOrder,
        IOrder baseOrder)
    {
        // Each property is read through TryGetValue, so a throwing getter gives a placeholder
        // instead of stopping the log. The outer catch turns any remaining failure into a warning.
        try
        {
            var isDeliveryOrder = baseOrder is IDeliveryOrder;
            // deliveryOrder is null for orders that are not delivery orders. It is dereferenced
            // only in the branches where isDeliveryOrder is true.
            var deliveryOrder = baseOrder as IDeliveryOrder;

            var kitchenOrderEntityId = TryGetValue(() => kitchenOrder.Id, Guid.Empty);
            var kitchenBaseOrderId = TryGetValue(() => kitchenOrder.BaseOrderId, Guid.Empty);
            var baseOrderId = TryGetValue(() => baseOrder.Id, Guid.Empty);
            // Number is read as object? so that null can serve as the fallback.
            var orderNumber = TryGetValue<object?>(() => baseOrder.Number, null);
            var baseOrderStatus = TryGetValue(() => baseOrder.Status.ToString(), "<unavailable>");
            var deliveryOriginName = isDeliveryOrder
                ? TryGetValue(() => deliveryOrder!.OriginName, "<unavailable>")
                : "<not-delivery-order>";
            var deliveryOrderServiceType = isDeliveryOrder
                ? TryGetValue(() => deliveryOrder!.OrderType?.OrderServiceType.ToString(), "<null>")
                : "<not-delivery-order>";

            _logger.Debug(
                "Диагностика KitchenOrderChanged: KitchenOrderId={KitchenOrderId}, KitchenBaseOrderId={KitchenBaseOrderId}, BaseOrderId={BaseOrderId}, OrderNumber={OrderNumber}, BaseOrderStatus={BaseOrderStatus}, IsDeliveryOrder={IsDeliveryOrder}, DeliveryOrderServiceType={DeliveryOrderServiceType}, DeliveryOriginName={DeliveryOriginName}",
                kitchenOrderEntityId,
                kitchenBaseOrderId,
                baseOrderId,
                orderNumber,
                baseOrderStatus,
                isDeliveryOrder,
                deliveryOrderServiceType,
                deliveryOriginName);
            // The kitchen order id is passed in as already read, so per-item lines still carry it
            // if the Id getter failed.
            LogKitchenOrderCookingItemsTimeDiagnostics(kitchenOrder, kitchenOrderEntityId);
        }
        catch (Exception ex)
        {
            _logger.Warning(
                ex,
                "Не удалось безопасно залогировать снимок заказа в OnKitchenOrderChanged");
        }
    }


    /// <summary>
    /// Локальная диагностика временных полей позиций KitchenOrder.
    /// </summary>
    private void LogKitchenOrderCookingItemsTimeDiagnostics(IKitchenOrder kitchenOrder, Guid kitchenOrderId)
    {
        // Writes one Debug line per item. Any failure outside the per-field guards ends the loop
        // and is logged as a single warning.
        try
        {
            if (kitchenOrder?.Items == null)
            {
                _logger.Debug("Диагностика KitchenOrderChanged позиции: KitchenOrderId={KitchenOrderId}, Items=<null>", kitchenOrderId);
                return;
            }

            // The index is incremented before use, so the first item is logged as ItemIndex 1.
            // Null items are counted too, which keeps the indexes matching positions in Items.
            var itemIndex = 0;
            foreach (var item in kitchenOrder.Items)
            {
                itemIndex++;

                // A null item is logged with its index and skipped, and the rest of the loop goes
                // on.
                if (item == null)
                {
                    _logger.Debug(
                        "Диагностика KitchenOrderChanged позиция: KitchenOrderId={KitchenOrderId}, ItemIndex={ItemIndex}, Item=<null>",
                        kitchenOrderId,
                        itemIndex);
                    continue;
                }

                var itemId = TryGetValue(() => item.Id, Guid.Empty);
                var baseOrderItemId = TryGetValue(() => item.BaseOrderItemId, Guid.Empty);
                var deleted = TryGetValue(() => item.Deleted, false);
                var processingStatus = TryGetValue(() => item.ProcessingStatus.ToString(), "<unavailable>");

                // Each timestamp has its own guard, so one failing getter marks only that field as
                // unavailable.
                var printTime = SafeFormatDateTimeProperty(item, i => i.PrintTime);
                var estimatedCookingBeginTime = SafeFormatDateTimeProperty(item, i => i.EstimatedCookingBeginTime);
                // CookingTime is a nullable TimeSpan and is formatted as hours, minutes, seconds
                // and milliseconds. For example, 12 minutes and 30.5 seconds gives 00:12:30.500.
                // Days are not part of the format.
                var cookingTime = SafeFormatCookingTimeProperty(item);
                var processing1BeginTime = SafeFormatDateTimeProperty(item, i => i.Processing1BeginTime);
                var processing2BeginTime = SafeFormatDateTimeProperty(item, i => i.Processing2BeginTime);
                var processing3BeginTime = SafeFormatDateTimeProperty(item, i => i.Processing3BeginTime);
                var processing4BeginTime = SafeFormatDateTimeProperty(item, i => i.Processing4BeginTime);
                var processingCompleteTime = SafeFormatDateTimeProperty(item, i => i.ProcessingCompleteTime);
                var serveTime = SafeFormatDateTimeProperty(item, i => i.ServeTime);

                _logger.Debug(
                    "Диагностика KitchenOrderChanged позиция: KitchenOrderId={KitchenOrderId}, ItemIndex={ItemIndex}, ItemId={ItemId}, BaseOrderItemId={BaseOrderItemId}, Deleted={Deleted}, ProcessingStatus={ProcessingStatus}, PrintTime={PrintTime}, EstimatedCookingBeginTime={EstimatedCookingBeginTime}, CookingTime={CookingTime}, Processing1BeginTime={Processing1BeginTime}, Processing2BeginTime={Processing2BeginTime}, Processing3BeginTime={Processing3BeginTime}, Processing4BeginTime={Processing4BeginTime}, ProcessingCompleteTime={ProcessingCompleteTime}, ServeTime={ServeTime}",
                    kitchenOrderId,
                    itemIndex,
                    itemId,
                    baseOrderItemId,
                    deleted,
                    processingStatus,
                    printTime,
                    estimatedCookingBeginTime,
                    cookingTime,
                    processing1BeginTime,
                    processing2BeginTime,
                    processing3BeginTime,
                    processing4BeginTime,
                    processingCompleteTime,
                    serveTime);
            }
        }
        catch (Exception ex)
        {
            _logger.Warning(
                ex,
                "Не удалось безопасно залогировать временные поля позиций кухонного заказа {KitchenOrderId} в OnKitchenOrderChanged",
                kitchenOrderId);
        }
    }

    /// <summary>
    /// Three outcomes are possible: a value formatted by FormatDateTimeNullable, the text for null,
    /// or the unavailable text when the selector throws.
    /// </summary>
    private static string SafeFormatDateTimeProperty(
        IKitchenOrderCookingItem item,
        Func<IKitchenOrderCookingItem, DateTime?> selector)
    {
        try
        {
            // The selector runs inside the try, so a throwing property getter is caught here.
            return FormatDateTimeNullable(selector(item));
        }
        catch
        {
            return "<unavailable>";
        }
    }

    /// <summary>
    /// Uses the same null and unavailable texts as the date fields, so every field in the log line
    /// follows one convention.
    /// </summary>
    private static string SafeFormatCookingTimeProperty(IKitchenOrderCookingItem item)
    {
        try
        {
            var cookingTime = item.CookingTime;
            return cookingTime.HasValue
                ? cookingTime.Value.ToString("hh\\:mm\\:ss\\.fff", System.Globalization.CultureInfo.InvariantCulture)
                : "<null>";
        }
        catch
        {
            return "<unavailable>";
        }
    }

    /// <summary>
    /// Formats with the invariant culture and a 24-hour clock with milliseconds, for example
    /// 14:05:09.123 after the date part. The DateTime value is printed as it is, with no time zone
    /// conversion.
    /// </summary>
    private static string FormatDateTimeNullable(DateTime? value)
    {
        return value.HasValue
            ? value.Value.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture)
            : "<null>";
    }

    /// <summary>
    /// Any exception from the getter gives the fallback. A null returned by the getter itself is
    /// passed through unchanged, and the fallback is not used for it.
    /// </summary>
    private static T TryGetValue<T>(Func<T> getter, T fallback)
    {
        try
        {
            return getter();
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// An immutable holder for the values that passed the checks. It carries them into the tray
    /// dialog callback without reading them again.
    /// </summary>
    private sealed class TrayCountSelectionDialogContext
    {
        public TrayCountSelectionDialogContext(IKitchenOrder kitchenOrder, IOrder baseOrder, OrderPickupConfig config)
        {
            KitchenOrder = kitchenOrder;
            BaseOrder = baseOrder;
            Config = config;
        }

        public IKitchenOrder KitchenOrder { get; }
        public IOrder BaseOrder { get; }
        public OrderPickupConfig Config { get; }
    }

    /// <summary>
    /// Returns the base order id with a list of its cells. It returns an empty id and no cells when
    /// the order is null, has no placement, has an empty cell list, or reading fails. The stream in
    /// OnKitchenOrderChanged drops every result with an empty id or no cells.
    /// </summary>
    private (Guid BaseOrderId, List<PlacementCell>? Cells) PrepareOutsideOrderPlacementUpdate(IOrder? baseOrder)
    {
        try
        {
            if (baseOrder == null)
                return (Guid.Empty, null);

            var placement = _placementExternalDataService.ReadPlacementData(baseOrder);
            if (placement?.Cells == null || placement.Cells.Count == 0)
                return (Guid.Empty, null);

            // ToList gives the dialog a separate list instance to hold.
            return (
                baseOrder.Id,
                placement.Cells.ToList());
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Не удалось подготовить данные внешнего изменения заказа {OrderId}", baseOrder?.Id);
            return (Guid.Empty, null);
        }
    }

    /// <summary>
    /// BusinessLunch only when every product and compound component in the order is cooked at a
    /// BusinessLunchCookingPlaceIds place. The first other place, or a product without a cooking
    /// place type, gives Regular. An order with no product or compound items also counts as
    /// BusinessLunch.
    /// </summary>
    private BoxType GetPriorityBoxType(IOrder order)
    {
        // Получаем приоритет типа ящика из конфигурации
        // Если все места приготовления позиций заказа входят в BusinessLunchCookingPlaceIds - приоритет бизнес-ланча, 
        // иначе — обычный заказ
        var bizLunchCookplaces = _configService.Get().BusinessLunchCookingPlaceIds;
        // Example: an order has a product at a place in the list, and a combo whose primary
        // component is at a listed place but whose secondary is not. The product passes, the
        // primary passes, and the secondary check returns Regular. Items that are neither products
        // nor compounds are skipped and do not affect the result.
        foreach (var item in order.Items)
        {
            if (item is IOrderProductItem simpleProduct)
            {
                if (simpleProduct.Product.CookingPlaceType == null ||
                    !bizLunchCookplaces.Contains(simpleProduct.Product.CookingPlaceType.Id))
                {
                    _logger.Information("Заказ {Num}:{Id} определён как заказ {Type}",
                        order.Number, order.Id, BoxType.Regular);
                    return BoxType.Regular;
                }
            }
            else if (item is IOrderCompoundItem comboProduct)
            {
                if (comboProduct.PrimaryComponent.Product.CookingPlaceType == null ||
                    !bizLunchCookplaces.Contains(comboProduct.PrimaryComponent.Product.CookingPlaceType.Id))
                {
                    _logger.Information("Заказ {Num}:{Id} определён как заказ {Type}",
                        order.Number, order.Id, BoxType.Regular);
                    return BoxType.Regular;
                }
                // A combo with no secondary component is judged on its primary component alone.
                if (comboProduct.SecondaryComponent != null)
                {
                    if (comboProduct.SecondaryComponent.Product.CookingPlaceType == null ||
                        !bizLunchCookplaces.Contains(comboProduct.SecondaryComponent.Product.CookingPlaceType.Id))
                    {
                        _logger.Information("Заказ {Num}:{Id} определён как заказ {Type}",
                            order.Number, order.Id, BoxType.Regular);
                        return BoxType.Regular;
                    }
                }
            }
        }
        // Reached only after every product and compound item passed.
        _logger.Information("Заказ {Num}:{Id} определён как заказ {Type}",
            order.Number, order.Id, BoxType.BusinessLunch);
        return BoxType.BusinessLunch;
    }

    /// <summary>
    /// Called by the tray dialog with the chosen count. The box type and the count go into the cell
    /// search. An empty result opens the retry dialog. Otherwise ProcessPlacement writes the
    /// placement and the rest follows. suppressPlacementUi is passed on to ProcessPlacement, where
    /// it only hides the hint window. Exceptions are logged, and the dialog flow then ends with
    /// nothing written.
    /// </summary>
    private void OnTrayCountSelected(IKitchenOrder kitchenOrder, IOrder baseOrder, int trayCount, OrderPickupConfig config, bool suppressPlacementUi = false)
    {
        DebugHelper.MeasureExecution(() =>
        {
            try
            {
                _logger.Information(
                    "Выбрано количество подносов {TrayCount} для заказа {OrderNumber}",
                    trayCount,
                    baseOrder.Number);

                // Определяем приоритет типа ящика
                var boxTypePriority = GetPriorityBoxType(baseOrder);

                // Ищем свободные ячейки с учетом количества подносов и типа ящика
                var placementCells = _cellSelectionService.FindOptimalCells(trayCount, boxTypePriority);

                // A null result and an empty list are both treated as no free cells.
                if (placementCells == null || placementCells.Count == 0)
                {
                    _logger.Warning(
                        "Не удалось найти оптимальные ячейки для размещения заказа {OrderNumber} с {TrayCount} подносами",
                        baseOrder.Number,
                        trayCount);

                    // Получаем активные заказы, занимающие ячейки, для окна отсутствия свободных ячеек
                    var overdueOrders = GetActiveOrdersForCleanup(config);
                    // The retry callback runs the search again with the same count and config.
                    // Cancel reverts the kitchen order status. The two per-order callbacks act on
                    // orders listed in the dialog.
                    _viewService.ShowPlacementRetryDialog(
                        baseOrder.Number.ToString(),
                        trayCount,
                        boxTypePriority,
                        overdueOrders,
                        () => OnRetryPlacement(kitchenOrder, baseOrder, trayCount, config),
                        () => OnCancelPlacement(kitchenOrder, baseOrder),
                        OnPlacementRetryOrderRemoved,
                        OnPlacementRetryOrderIssued);
                    // Nothing has been written or registered at this point. The order stays
                    // unplaced until a retry succeeds or the status changes again.
                    return;
                }

                // Обрабатываем размещение
                ProcessPlacement(kitchenOrder, baseOrder, placementCells, config, suppressPlacementUi);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Ошибка при размещении заказа {OrderNumber} после выбора количества подносов", baseOrder.Number);
            }
        }, _logger, nameof(OnTrayCountSelected), description: $"Размещение заказа {baseOrder?.Number} с {trayCount} подносами");
    }

    /// <summary>
    /// Обработка повторного поиска ячеек после нажатия кнопки "Повторить"
    /// </summary>
    private void OnRetryPlacement(IKitchenOrder kitchenOrder, IOrder baseOrder, int trayCount, OrderPickupConfig config)
    {
        // Repeats the search of OnTrayCountSelected with the same inputs. After each failed retry
        // it opens a new retry dialog with a fresh list of occupying orders, so the loop goes on
        // until cells are found or the user cancels. suppressPlacementUi is not forwarded, so a
        // successful retry always shows the hint.
        DebugHelper.MeasureExecution(() =>
        {
            try
            {
                _logger.Information(
                    "Повторный поиск ячеек для заказа {OrderNumber} с {TrayCount} подносами",
                    baseOrder.Number,
                    trayCount);

                // Определяем приоритет типа ящика
                var boxTypePriority = GetPriorityBoxType(baseOrder);

                // Ищем свободные ячейки с учетом количества подносов и типа ящика
                var placementCells = _cellSelectionService.FindOptimalCells(trayCount, boxTypePriority);

                if (placementCells == null || placementCells.Count == 0)
                {
                    _logger.Warning(
                        "Повторный поиск не дал результатов для заказа {OrderNumber} с {TrayCount} подносами",
                        baseOrder.Number,
                        trayCount);

                    // Получаем активные заказы, занимающие ячейки, для окна отсутствия свободных ячеек
                    var overdueOrders = GetActiveOrdersForCleanup(config);
                    // The box type and occupant list are computed again here, so the dialog
                    // reflects the cells as they are now.
                    _viewService.ShowPlacementRetryDialog(
                        baseOrder.Number.ToString(),
                        trayCount,
                        boxTypePriority,
                        overdueOrders,
                        () => OnRetryPlacement(kitchenOrder, baseOrder, trayCount, config),
                        () => OnCancelPlacement(kitchenOrder, baseOrder),
                        OnPlacementRetryOrderRemoved,
                        OnPlacementRetryOrderIssued);
                    return;
                }

                // Обрабатываем размещение
                ProcessPlacement(kitchenOrder, baseOrder, placementCells, config);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Ошибка при повторном поиске ячеек для заказа {OrderNumber}", baseOrder.Number);
            }
        }, _logger, nameof(OnRetryPlacement), description: $"Повторный поиск ячеек для заказа {baseOrder?.Number} с {trayCount} подносами");
    }

    /// <summary>
    /// Получает список активных заказов с занятыми ячейками для отображения в окне отсутствия свободных ячеек.
    /// </summary>
    /// <param name="config">Конфигурация плагина, содержащая настройки групп заказов.</param>
    /// <returns>Список просроченных заказов.</returns>
    private List<OverdueOrderInfo> GetActiveOrdersForCleanup(OrderPickupConfig config)
    {
        // The list is returned even when an error stops the scan. It then holds only the orders
        // collected before the error.
        var overdueOrders = new List<OverdueOrderInfo>();

        // The pre-filter keeps kitchen orders with a non-deleted item at Processed or a later
        // status, which relies on the enum order. It is wider than HasAnyProcessedItems, which
        // accepts only Processed.
        try
        {
            // Получаем все кухонные заказы с готовыми позициями
            var kitchenOrders = _operationService.GetKitchenOrders()
                .Where(o => o.Items.Any(item => !item.Deleted && item.ProcessingStatus >= KitchenOrderItemProcessingStatus.Processed))
                .ToList();

            // Each kitchen order has its own try, so a failure on one is logged and the scan moves
            // on to the next.
            foreach (var kitchenOrder in kitchenOrders)
            {
                try
                {
                    // Получаем базовый заказ
                    var baseOrder = _operationService.GetOrderById(kitchenOrder.BaseOrderId);
                    // The filters below run in order, each skipping the kitchen order if it fails.
                    // They require a base order, a match with groups A/B/C, placement data, an
                    // occupancy reported by OrderOccupancyHelper, and at least one cell.
                    if (baseOrder == null)
                    {
                        continue;
                    }

                    // Проверяем, что заказ попадает в группы A, B, C
                    if (!baseOrder.MatchesAbcGroups(config))
                    {
                        continue;
                    }

                    // Проверяем, что заказ имеет данные размещения
                    if (!_placementExternalDataService.HasPlacementData(baseOrder))
                    {
                        continue;
                    }

                    // Проверяем, что заказ не выдан (статус Подано)
                    // Согласно алгоритму: проверяем занятость по статусу заказа из iiko API
                    // Используем метод для определения занятости ячеек
                    if (!OrderOccupancyHelper.IsOrderOccupyingCells(kitchenOrder, baseOrder))
                    {
                        continue;
                    }

                    // Получаем данные размещения - информация об ячейках
                    var placement = _placementExternalDataService.ReadPlacementData(baseOrder);
                    if (placement == null || placement.Cells == null || placement.Cells.Count == 0)
                    {
                        continue;
                    }

                    // Сохраняем информацию о заказе и ячейках для отображения в диалоге
                    var orderInfo = new OverdueOrderInfo
                    {
                        OrderId = baseOrder.Id,
                        OrderNumber = baseOrder.Number.ToString(),
                        PlacementCells = placement.Cells.ToList()
                    };
                    // Every entry carries its own copy of the cells, so the dialog can show which
                    // boxes and cells would be freed.
                    overdueOrders.Add(orderInfo);
                }
                catch (Exception ex)
                {
                    _logger.Warning(ex, "Ошибка при формировании списка активных заказов для окна отсутствия свободных ячеек. Кухонный заказ {KitchenOrderId}", kitchenOrder.Id);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Ошибка при получении списка активных заказов для окна отсутствия свободных ячеек");
        }

        return overdueOrders;
    }

    /// <summary>
    /// Обработка события удаления заказа по кнопке в диалоге предупреждения.
    /// Для заказов доставки с типом обслуживания DeliveryTransfer ставит комментарий "Утилизирован",
    /// помечает заказ как проблемный и информирует транспортный API.
    /// </summary>
    private void OnPlacementRetryOrderRemoved(Guid orderId)
    {
        // Only delivery orders whose service type is DeliveryTransfer are changed. Any other order
        // found by id is left alone, and no log line is written.
        try
        {
            var order = _operationService.GetOrderById(orderId);
            if (order == null)
            {
                _logger.Warning(
                    "Не удалось найти заказ {OrderId} для отметки как убранного из окна отсутствия свободных ячеек",
                    orderId);
                return;
            }

            if (order is IDeliveryOrder deliveryOrder)
            {
                if (deliveryOrder.OrderType?.OrderServiceType == OrderServiceTypes.DeliveryTransfer)
                {
                    // Пометка заказа как проблемного с комментарием "Утилизирован"
                    try
                    {
                        // Marking and the transport write share one try. If marking throws, the
                        // warning is logged and the transport write is not attempted.
                        _operationService.MarkDeliveryOrderAsProblematic(
                            _credentials,
                            order,
                            "Утилизирован");
                        _logger.Information(
                            "Заказ самовывоза {OrderNumber} из окна отсутствия свободных ячеек помечен как проблемный с комментарием \"Утилизирован\"",
                            order.Number);
                        // The method is async void and is not awaited, so this call returns at its
                        // first await. The method catches its own errors and sends the flag only
                        // for group A orders that have a DeliveryId.
                        WriteUtilizedFlagToTransportAsync(order);
                    }
                    catch (Exception ex)
                    {
                        _logger.Warning(ex, "Не удалось пометить заказ {OrderNumber} как проблемный с комментарием \"Утилизирован\" из окна отсутствия свободных ячеек", order.Number);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Ошибка при отметке заказа {OrderId} как убранного из окна отсутствия свободных ячеек", orderId);
        }
    }

    /// <summary>
    /// Ручная выдача заказа по кнопке "выдан" в окне отсутствия свободных ячеек.
    /// </summary>
    private void OnPlacementRetryOrderIssued(Guid orderId)
    {
        try
        {
            // Unlike the remove path, this path applies to any order found by id, not only
            // DeliveryTransfer deliveries.
            var order = _operationService.GetOrderById(orderId);
            if (order == null)
            {
                _logger.Warning(
                    "Не удалось найти заказ {OrderId} для ручной выдачи из окна отсутствия свободных ячеек",
                    orderId);
                return;
            }

            // When ServeOrder returns false, the order is not treated as issued, and only a
            // warning is logged.
            if (!_orderServeService.ServeOrder(order))
            {
                _logger.Warning(
                    "Не удалось перевести заказ {OrderNumber} в статус Подано при ручной выдаче из окна отсутствия свободных ячеек",
                    order.Number);
                return;
            }

            // The group A check only picks the log text. A missing config counts as not group A.
            var isGroupA = false;
            var orderPickupConfig = _configService.Get();
            if (orderPickupConfig != null)
            {
                isGroupA = order.MatchesGroupA(orderPickupConfig);
            }

            if (isGroupA)
            {
                _logger.Warning(
                    "Заказ {OrderNumber} выдан вручную через кнопку \"выдан\" в окне отсутствия свободных ячеек. Сценарий автоматической выдачи для группы A не был завершён плагином.",
                    order.Number);
            }
            else
            {
                _logger.Warning(
                    "Заказ {OrderNumber} выдан вручную через кнопку \"выдан\" в окне отсутствия свободных ячеек.",
                    order.Number);
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Ошибка при ручной выдаче заказа {OrderId} из окна отсутствия свободных ячеек", orderId);
        }
    }

    /// <summary>
    /// Обработка отмены размещения и отката статуса кухонного заказа
    /// </summary>
    private void OnCancelPlacement(IKitchenOrder kitchenOrder, IOrder baseOrder)
    {
        // Exceptions are caught here, including those from reading baseOrder.Number, so the
        // callback never throws back into the dialog.
        try
        {
            _logger.Information("Пользователь прервал выдачу заказа {OrderNumber}", baseOrder.Number);

            if (kitchenOrder != null)
            {
                // The kitchen order is fetched again by id, so the revert acts on its current
                // state and not on the instance captured when the dialog opened.
                var currentKitchenOrder = _operationService.TryGetKitchenOrderById(kitchenOrder.Id);
                if (currentKitchenOrder != null)
                {
                    // RevertToPreviousStatus changes the status, which can lead to another change
                    // event. Registering the id right after a successful revert lets
                    // TryBuildTrayCountSelectionDialogContext drop that event instead of reopening
                    // the tray dialog.
                    if (_orderServeService.RevertToPreviousStatus(currentKitchenOrder))
                    {
                        _kitchenOrdersWithCancelledPlacement.Add(currentKitchenOrder.Id);
                        _logger.Information(
                            "Кухонный заказ {KitchenOrderId} переведен в предыдущий статус после прерывания выдачи заказа {OrderNumber}",
                            kitchenOrder.Id,
                            baseOrder.Number);
                    }
                    else
                    {
                        // When the revert fails, no marker is added. The notification below is
                        // still shown.
                        _logger.Warning(
                            "Не удалось перевести кухонный заказ {KitchenOrderId} в предыдущий статус после прерывания выдачи заказа {OrderNumber}",
                            kitchenOrder.Id,
                            baseOrder.Number);
                    }
                }
            }

            // Показываем информационное сообщение
            _dialogService.ShowNotification(
                "Выдача прервана",
                $"Выдача заказа №{baseOrder.Number} прервана.\n\n" +
                $"Для повторного вызова окна выдачи переведите заказ в статус 'Собран' из любого другого статуса.",
                "ОК");
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Ошибка при прерывании выдачи заказа {OrderNumber}", baseOrder.Number);
        }
    }

    /// <summary>
    /// Обработка размещения - записывает данные размещения в данные заказа,
    /// отображает подсказку и планирует печать чека.
    /// </summary>
    /// <param name="kitchenOrder">Кухонный заказ для выполнения автоподачи.</param>
    /// <param name="baseOrder">Базовый заказ для записи данных размещения.</param>
    /// <param name="placementCells">Список ячеек для размещения заказа.</param>
    /// <param name="config">Конфигурация плагина, содержащая настройки групп заказов.</param>
    private void ProcessPlacement(IKitchenOrder kitchenOrder, IOrder baseOrder, List<PlacementCell> placementCells, OrderPickupConfig config, bool suppressPlacementUi = false)
    {
        try
        {
            // The hint flag is set before the write, so it stays set even if writing fails below.
            SetPlacementShown();

            // Записываем данные размещения в данные заказа
            if (!_placementExternalDataService.WritePlacementData(baseOrder, placementCells))
            {
                // A failed write ends the flow. No hint, print or auto-serve follows, and no
                // suppression marker is added.
                _logger.Error("Не удалось записать данные размещения для заказа {OrderNumber}", baseOrder.Number);
                return;
            }

            // Refreshing the occupancy cache has its own try. A failure there is logged as a
            // warning, and the placement continues because the data is already written.
            try
            {
                _freeCellsService.RefreshOccupancySnapshotForBaseOrder(baseOrder);
            }
            catch (Exception ex)
            {
                _logger.Warning(ex,
                    "Размещение записано, но не удалось обновить кэш занятости ячеек для заказа {OrderNumber}",
                    baseOrder.Number);
            }

            // Example: cells at cabinet 2, numbers 5 and 6, produce two box and cell fragments
            // joined by a comma and a space.
            _logger.Information(
                "Заказ {OrderNumber} размещен в ячейках: {Cells}",
                baseOrder.Number,
                string.Join(", ", placementCells.Select(c =>
                    $"Бокс {c.CabinetNum}, Ячейка {c.Num}")));

            // Показываем подсказку о размещении
            _baseOrdersWithSuppressedNextChange.Add(baseOrder.Id);
            // The suppression marker is added just before this check, whether or not the hint is
            // shown, so the next qualifying event for this base order is skipped in both cases.
            if (!suppressPlacementUi)
            {
                _viewService.ShowPlacementHint(baseOrder.Number.ToString(), placementCells);
            }

            // Запускаем печать чека и автовыдачу независимо.
            // Ошибка печати не должна мешать регистрации автоподачи, и наоборот.
            _ = Task.Run(() =>
            {
                // The print runs on the thread pool with its own catch, so a print error does not
                // block auto-serve and cannot go unobserved.
                try
                {
                    _placementCheckPrinterService.PrintPlacementCheck(baseOrder, placementCells);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Ошибка при фоновой печати чека размещения заказа {OrderNumber}", baseOrder.Number);
                }
            });

            // Auto-serve registration also runs on the thread pool. RegisterAutoServeIfNeeded logs
            // its own errors, so the discarded task does not carry an exception.
            _ = Task.Run(() => RegisterAutoServeIfNeeded(kitchenOrder, baseOrder, config));
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Ошибка при обработке размещения заказа {OrderNumber}", baseOrder.Number);
        }
    }

    /// <summary>
    /// Записывает флаг утилизации в транспортный API для заказа группы A.
    /// </summary>
    /// <param name="baseOrder">Базовый заказ доставки с заполненным DeliveryId.</param>
    private async void WriteUtilizedFlagToTransportAsync(IOrder baseOrder)
    {
        // The try wraps the awaited call as well. This matters because the method is async void
        // and has no caller that could observe an exception.
        try
        {
            var orderPickupConfig = _configService.Get();
            // Only group A orders go further. A missing config sends nothing.
            if (orderPickupConfig == null || !baseOrder.MatchesGroupA(orderPickupConfig))
                return;

            // Only delivery orders have a DeliveryId, so other orders are skipped with no log.
            if (baseOrder is not IDeliveryOrder deliveryOrder)
                return;

            var deliveryId = deliveryOrder.DeliveryId;

            // An unset DeliveryId is only logged at Debug level, and the transport API is not
            // called.
            if (deliveryId == Guid.Empty)
            {
                _logger.Debug(
                    "DeliveryId не установлен для заказа {OrderNumber}. Пропускаем запись флага утилизации в транспортный API",
                    baseOrder.Number);
                return;
            }

            // The Guid is sent in its default string form as the external order id.
            var orderExternalId = deliveryId.ToString();

            // Success or failure comes back as a bool, and each result gets its own log line.
            if (await _transportApiService.WriteUtilizedFlagAsync(orderExternalId))
            {
                _logger.Information(
                    "Флаг утилизации успешно записан в транспортный API для заказа {OrderNumber} (DeliveryId: {DeliveryId})",
                    baseOrder.Number, orderExternalId);
            }
            else
            {
                _logger.Warning(
                    "Не удалось записать флаг утилизации в транспортный API для заказа {OrderNumber} (DeliveryId: {DeliveryId})",
                    baseOrder.Number, orderExternalId);
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex,
                "Ошибка при записи флага утилизации в транспортный API для заказа {OrderNumber}",
                baseOrder.Number);
        }
    }

    /// <summary>
    /// Проверяет наличие просроченных заказов и отображает окно предупреждения.
    /// </summary>
    public void CheckAndShowOverdueOrders()
    {
        // Public entry point. An empty list, or a null one, leaves the dialog closed.
        try
        {
            var overdueOrders = _overdueOrdersService.GetOverdueOrders();

            if (overdueOrders == null || overdueOrders.Count == 0)
            {
                return;
            }

            // Both dialog callbacks go to OnOverdueOrderRemoved. The first passes isRemoved as
            // true and the second as false, which chooses between disposing of the order and
            // serving it.
            _logger.Information("Найдено {Count} просроченных заказов для отображения", overdueOrders.Count);

            // Отображаем диалоговое окно с просроченными заказами
            _viewService.ShowOverdueOrdersDialog(
                overdueOrders,
                orderId => OnOverdueOrderRemoved(orderId, true),
                orderId => OnOverdueOrderRemoved(orderId, false)
            );
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Ошибка при проверке и показе просроченных заказов");
        }
    }

    /// <summary>
    /// Обработка события разметки просроченного заказа доставки с типом обслуживания DeliveryTransfer.
    /// Убранный заказ помечается как утилизированный, иначе заказ выдаётся вручную.
    /// </summary>
    /// <param name="orderId">Идентификатор заказа.</param>
    /// <param name="isRemoved">True если заказ убран, False если выдан вручную.</param>
    private void OnOverdueOrderRemoved(Guid orderId, bool isRemoved)
    {
        try
        {
            // Unlike OnPlacementRetryOrderIssued, this path acts only on DeliveryTransfer delivery
            // orders. Every other order is left as it is, with no log.
            var order = _operationService.GetOrderById(orderId);
            if (order == null)
            {
                _logger.Warning("Не удалось найти заказ {OrderId} для перевода в статус Подано", orderId);
                return;
            }

            // Если заказ убран, ставим комментарий "Утилизирован", помечаем как проблемный
            // и информируем транспортный API, иначе выдаём заказ вручную
            if (order is IDeliveryOrder deliveryOrder)
            {
                if (deliveryOrder.OrderType?.OrderServiceType == OrderServiceTypes.DeliveryTransfer)
                {
                    // Both outcomes of the remove branch return, so a removed order never falls
                    // through to ServeOrder.
                    if (isRemoved)
                    {
                        // Пометка заказа как проблемного с комментарием "Утилизирован"
                        try
                        {
                            _operationService.MarkDeliveryOrderAsProblematic(
                                _credentials,
                                order,
                                "Утилизирован");
                            _logger.Information(
                                "Просроченный заказ самовывоза {OrderNumber} помечен как проблемный с комментарием \"Утилизирован\" (режим: убран)",
                                order.Number);
                            WriteUtilizedFlagToTransportAsync(order);
                            return;
                        }
                        catch (Exception ex)
                        {
                            _logger.Warning(ex, "Не удалось пометить просроченный заказ самовывоза {OrderNumber} как проблемный с комментарием \"Утилизирован\" (режим: убран)", order.Number);
                            return;
                        }
                    }

                    // The manual issue path serves the order. A false result leaves it unserved
                    // and is logged.
                    if (!_orderServeService.ServeOrder(order))
                    {
                        _logger.Warning("Не удалось перевести просроченный заказ {OrderNumber} в статус Подано при ручной выдаче", order.Number);
                        return;
                    }

                    // This message is logged for every served order of this type, whatever its
                    // group.
                    _logger.Warning(
                        "Просроченный заказ самовывоза {OrderNumber} выдан вручную через кнопку \"выдан\". Сценарий автоматической выдачи для группы A не был завершён плагином.",
                        order.Number);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Ошибка при переводе просроченного заказа {OrderId} в статус Подано", orderId);
        }
    }

    /// <summary>
    /// Регистрирует кухонный заказ для автоподачи для групп B и C, если требуется.
    /// </summary>
    /// <param name="kitchenOrder">Кухонный заказ для регистрации.</param>
    /// <param name="baseOrder">Базовый заказ.</param>
    /// <param name="config">Конфигурация плагина, содержащая настройки групп заказов.</param>
    private void RegisterAutoServeIfNeeded(IKitchenOrder? kitchenOrder, IOrder baseOrder, OrderPickupConfig config)
    {
        // Called from the main-thread path for already-placed orders and from the thread pool
        // after a new placement. All its errors are logged inside.
        DebugHelper.MeasureExecution(() =>
        {
            try
            {
                // An order that matches both B and C is registered once and logged as group B. A
                // group A order is not registered.
                var isGroupB = baseOrder.MatchesGroupB(config);
                var isGroupC = baseOrder.MatchesGroupC(config);
                var shouldRegisterForAutoServe = isGroupB || isGroupC;

                if (shouldRegisterForAutoServe)
                {
                    // The kitchen order may be null, and it is passed on unchanged.
                    _autoServeService.RegisterForAutoServe(kitchenOrder);
                    _logger.Information(
                        "Заказ {OrderNumber} (группа {Group}) зарегистрирован для автоподачи",
                        baseOrder.Number,
                        isGroupB ? "B" : "C");
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Ошибка при регистрации автоподачи для заказа {OrderNumber}", baseOrder.Number);
            }
        }, _logger, nameof(RegisterAutoServeIfNeeded), description: "Регистрация автоподачи по необходимости");
    }

    /// <summary>
    /// Показывает лаконичное информационное уведомление о том, что заказ уже размещен
    /// </summary>
    /// <param name="baseOrder">Базовый заказ</param>
    /// <param name="placement">Контракт данных размещения с информацией об ячейках</param>
    private void ShowAlreadyPlacedNotification(IOrder baseOrder, PlacementContract placement)
    {
        // A null placement or null cells becomes an empty list. BuildShortPlacementText then
        // returns the text for no cells.
        var cells = placement?.Cells?.ToList() ?? new List<PlacementCell>();
        var cellsText = BuildShortPlacementText(cells);

        var notification =
            $"Заказ №{baseOrder.Number} уже размещен: {cellsText}.";

        // The warning message is shown for 10 seconds.
        _operationService.AddWarningMessage(notification, TimeSpan.FromSeconds(10));
    }

    /// <summary>
    /// Формирует компактную строку размещения без избыточных префиксов.
    /// </summary>
    /// <param name="cells">Список ячеек размещения.</param>
    private static string BuildShortPlacementText(List<PlacementCell> cells)
    {
        // An empty list gives a fixed text, so the notification always has something after the
        // colon.
        if (cells == null || cells.Count == 0)
        {
            return "ячейки не указаны";
        }

        // Cells are sorted by cabinet and then by number before grouping. GroupBy keeps the order
        // of first appearance, so both the groups and the numbers inside them come out ascending.
        var boxes = cells
            .OrderBy(c => c.CabinetNum)
            .ThenBy(c => c.Num)
            .GroupBy(c => c.CabinetNum)
            .ToList();

        // Example: cells (3,2) and (3,1) all sit in cabinet 3, so the single-box form lists
        // numbers 1,2 after the box number.
        if (boxes.Count == 1)
        {
            var box = boxes[0];
            var cabinetNum = box.Key;
            var numbers = string.Join(",", box.Select(c => c.Num));
            return $"бокс {cabinetNum}, ячейки {numbers}";
        }

        // With more than one cabinet, each group is shortened and the groups are joined by a
        // semicolon. Example: cells (1,4), (2,1) and (1,3) give 1:3,4 for cabinet 1 and 2:1 for
        // cabinet 2.
        return string.Join("; ", boxes.Select(g =>
        {
            var cabinetNum = g.Key;
            var numbers = string.Join(",", g.Select(c => c.Num));
            return $"б.{cabinetNum}:{numbers}";
        }));
    }

    /// <summary>
    /// Проверяет, есть ли в кухонном заказе хотя бы одна не удаленная позиция в статусе Processed.
    /// </summary>
    private bool HasAnyProcessedItems(IKitchenOrder? kitchenOrder)
    {
        // A null kitchen order or a null item list counts as having no Processed items.
        if (kitchenOrder?.Items == null)
        {
            return false;
        }

        // Counting with a condition greater than zero gives the same result as Any. The status
        // must be exactly Processed, so items in later statuses do not count, while
        // GetActiveOrdersForCleanup does accept them.
        return kitchenOrder.Items.Count(item =>
            !item.Deleted &&
            item.ProcessingStatus == KitchenOrderItemProcessingStatus.Processed) > 0;
    }
}
