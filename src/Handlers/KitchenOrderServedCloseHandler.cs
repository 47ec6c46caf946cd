/*
 * Closes pickup orders once their kitchen order is fully served. The constructor subscribes to
 * kitchen order changes. Events are grouped by base order id and throttled to the last one in each
 * 1 s burst, then handled on the task pool. The handler checks that every non-deleted item is
 * served, that config enables closing, and that the base order is an open group A or B delivery
 * order. Closing itself is handed to the close service. Dispose ends the subscription.
 */
using System;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Plugin.App.Extensions;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Serilog;
using IDeliveryCloseService = Plugin.App.Interfaces.IDeliveryCloseService;

namespace Plugin.App.Handlers
{
    /// <summary>
    /// Обработчик закрытия заказов самовывоза по переходу кухонного заказа в статус «Подано».
    /// 
    /// При изменении статуса любого KitchenOrder проверяет, все ли позиции кухонного заказа
    /// переведены в статус «Подано» (KitchenOrderItemProcessingStatus.Terminated).
    /// Если да — закрывает связанный заказ самовывоза через <see cref="IDeliveryCloseService"/>.
    /// 
    /// Управляется настройкой <see cref="OrderPickupConfig.CloseSelfDeliveryOnServed"/>.
    /// </summary>
    [Precreation]
    public class KitchenOrderServedCloseHandler : IEventsHandler, IDisposable
    {
        private readonly ILogger _logger;
        private readonly IOperationService _operationService;
        private readonly INotificationService _notificationService;
        private readonly IDeliveryCloseService _deliveryCloseService;
        private readonly RemoteConfigurationService<OrderPickupConfig> _configService;
        /// <summary>
        /// Holds the event subscription so Dispose can end it.
        /// </summary>
        private readonly CompositeDisposable _disposables = new CompositeDisposable();

        public KitchenOrderServedCloseHandler(
            ILogger logger,
            IOperationService operationService,
            INotificationService notificationService,
            IDeliveryCloseService deliveryCloseService,
            RemoteConfigurationService<OrderPickupConfig> configService)
        {
            _logger = logger;
            _operationService = operationService;
            _notificationService = notificationService;
            _deliveryCloseService = deliveryCloseService;
            _configService = configService;

            // Throttling is per base order: three changes to one order within 1 s yield one call,
            // 1 s after the last, while another order's changes are timed separately. GroupBy
            // keeps a group for each distinct base order id while the subscription lives.
            _disposables.Add(_notificationService.KitchenOrderChanged
                .Where(args => args.Entity != null && args.Entity.BaseOrderId != Guid.Empty)
                .GroupBy(args => args.Entity.BaseOrderId)
                .SelectMany(orderStream => orderStream.Throttle(TimeSpan.FromMilliseconds(1000)))
                .ObserveOn(TaskPoolScheduler.Default)
                .Subscribe(OnKitchenOrderChanged));
        }

        private void OnKitchenOrderChanged(EntityChangedEventArgs<IKitchenOrder> args)
        {
            try
            {
                if (args.Entity == null)
                    return;

                // Проверяем: все ли позиции кухонного заказа переведены в статус «Подано»
                if (!IsOrderFullyServed(args.Entity))
                    return;

                // Config is read after the served check, so partially served kitchen orders never
                // touch it.
                var config = _configService.Get();
                if (config == null) return;

                if (!config.CloseSelfDeliveryOnServed)
                    return;

                Guid baseOrderId = args.Entity.BaseOrderId;
                if (baseOrderId == Guid.Empty)
                    return;

                // Находим базовый заказ самовывоза
                IOrder baseOrder = _operationService.GetOrderById(baseOrderId);
                if (baseOrder == null)
                    return;

                // Не закрываем, если заказ уже закрыт
                if (baseOrder.Status == OrderStatus.CLOSED)
                    return;

                // Non-delivery base orders stop here, so group C never reaches the group check
                // below.
                if (baseOrder is not IDeliveryOrder deliveryOrder)
                    return;

                // Only group A or B orders are closed.
                if (!baseOrder.MatchesGroupA(config) && !baseOrder.MatchesGroupB(config))
                    return;

                _logger.Information(
                    "Кухонный заказ {KitchenOrderId} переведён в «Подано», закрываем заказ самовывоза {OrderId} (#{OrderNumber})",
                    args.Entity.Id, baseOrder.Id, baseOrder.Number);

                // Exceptions from the close service land in the catch below and are logged, not
                // rethrown, so the subscription keeps receiving events.
                _deliveryCloseService.CloseSelfDeliveryOrder(deliveryOrder);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Ошибка при обработке закрытия заказа самовывоза по кухонному заказу {KitchenOrderId}", args.Entity.Id);
            }
        }

        /// <summary>
        /// Проверяет, все ли неудалённые позиции кухонного заказа переведены в статус «Подано» (Terminated).
        /// Если массив позиций пуст или null — обработка не выполняется (требуются позиции).
        /// </summary>
        private static bool IsOrderFullyServed(IKitchenOrder kitchenOrder)
        {
            // A null kitchen order or a null item list counts as not served.
            if (kitchenOrder?.Items == null)
                return false;

            var activeItems = kitchenOrder.Items
                .Where(item => !item.Deleted)
                .ToList();

            // Without this check, a kitchen order whose items are all deleted would pass, because
            // All on an empty list returns true.
            if (activeItems.Count == 0)
                return false;

            // A single non-deleted item in any status other than Terminated blocks the close.
            return activeItems.All(item =>
                item.ProcessingStatus == KitchenOrderItemProcessingStatus.Terminated);
        }

        public void Dispose()
        {
            // Disposing the container unsubscribes from the notification stream.
            _disposables?.Dispose();
        }

    }
}
