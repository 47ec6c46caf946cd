/*
 * Marks delivery orders as served once a transport API reports them handed out, checking once a
 * minute. Each tick reads the remote OrderPickupConfig, then collects kitchen orders that still
 * have unserved items. It maps each one back to its order and keeps delivery orders that match
 * group A, carry a delivery id and have placement data. All kept ids go in one batched status
 * request together with the config's processing sources. Each order reported as served is re-read
 * and passed to IOrderServeService, and errors on single orders are logged without stopping the
 * rest.
 */
using System;
using System.Linq;
using Plugin.App.Extensions;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Awesome.Worker.Base;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Serilog;

// ReSharper disable once CheckNamespace

namespace Plugin.App.Workers
{
    [Precreation]
    public class EfoodServedWorker : BaseWorker
    {
        private readonly ILogger _logger;
        private readonly IOperationService _operationService;
        private readonly ITransportApiService _transportApiService;
        private readonly IOrderServeService _orderServeService;
        private readonly IPlacementExternalDataService _placementExternalDataService;
        private readonly RemoteConfigurationService<OrderPickupConfig> _configService;

        public EfoodServedWorker(
            ILogger logger,
            IOperationService operationService,
            ITransportApiService transportApiService,
            IOrderServeService orderServeService,
            IPlacementExternalDataService placementExternalDataService,
            RemoteConfigurationService<OrderPickupConfig> configService)
            : base(nameof(EfoodServedWorker), TimeSpan.FromMinutes(1), logger)
        {
            _logger = logger;
            _operationService = operationService;
            _transportApiService = transportApiService;
            _orderServeService = orderServeService;
            _placementExternalDataService = placementExternalDataService;
            _configService = configService;
            Start();
        }

        public override void Elapsed()
        {
            try
            {
                // With no config, this tick does nothing and queries no orders.
                var config = _configService.Get();
                if (config == null)
                {
                    return;
                }

                var kitchenOrders = _operationService.GetKitchenOrders();

                // A kitchen order is kept only if some item is neither deleted nor Served. An
                // order whose items are all served or deleted is dropped, and so is one with no
                // items, since Any is then false.
                var activeKitchenOrders = kitchenOrders.Where(ko =>
                        ko.Items.Any(item =>
                            item.Deleted == false &&
                            item.ProcessingStatus != Resto.Front.Api.Data.Kitchen.KitchenOrderItemProcessingStatus
                                .Served))
                    .ToList();

                // The delivery id is kept as a string because the same text is both sent in the
                // batch request and used as the key in the returned map.
                var eligibleOrders =
                    new System.Collections.Generic.List<(IDeliveryOrder DeliveryOrder, string DeliveryIdStr)>();

                foreach (var kitchenOrder in activeKitchenOrders)
                {
                    try
                    {
                        // A failure on one kitchen order is caught below, so the scan goes on with
                        // the next one.
                        var order = _operationService.GetOrderById(kitchenOrder.BaseOrderId);
                        if (order == null)
                        {
                            continue;
                        }

                        if (!order.MatchesGroupA(config))
                        {
                            continue;
                        }

                        var deliveryOrder = order as IDeliveryOrder;
                        if (deliveryOrder == null)
                        {
                            continue;
                        }

                        var deliveryId = deliveryOrder.DeliveryId;
                        // Orders whose delivery id is null or Guid.Empty are skipped, since that
                        // id is what the batch call sends.
                        if (deliveryId == null || deliveryId == Guid.Empty)
                        {
                            continue;
                        }

                        if (!_placementExternalDataService.HasPlacementData(order))
                        {
                            continue;
                        }

                        var deliveryIdStr = deliveryId.ToString();
                        eligibleOrders.Add((deliveryOrder, deliveryIdStr));
                    }
                    catch (Exception ex)
                    {
                        _logger.Warning(ex,
                            "Ошибка при обработке кухонного заказа {KitchenOrderId} для проверки статуса выдачи",
                            kitchenOrder.Id);
                    }
                }

                // Returning here avoids calling the transport API with an empty id list.
                if (eligibleOrders.Count == 0)
                {
                    return;
                }

                // A null ProcessingSources becomes an empty list, so the call always receives a
                // list.
                var orderProcessingSources = config.ProcessingSources?.ToList() ?? new System.Collections.Generic.List<string>();
                var deliveryIds = eligibleOrders.Select(o => o.DeliveryIdStr).ToList();

                // Blocks on .Result until the single batched call finishes. If it fails, the outer
                // catch logs the error and the tick ends without serving any order.
                var servedStatusMap = _transportApiService
                    .CheckServedStatusAsync(deliveryIds, orderProcessingSources)
                    .Result;

                foreach (var eligibleOrder in eligibleOrders)
                {
                    var (deliveryOrder, orderExternalId) = eligibleOrder;

                    try
                    {
                        // An id missing from the map counts as not served, just like an explicit
                        // false. For example, with ids a and b and a map of {a: true}, only a is
                        // served.
                        var isServed = servedStatusMap.TryGetValue(orderExternalId, out var served) && served;

                        if (isServed)
                        {
                            // The order is read again right before serving, since the copy taken
                            // during the scan may be outdated after the batch call. An order that
                            // can no longer be found is skipped.
                            var currentOrder = _operationService.GetOrderById(deliveryOrder.Id);
                            if (currentOrder == null)
                            {
                                continue;
                            }

                            // A false result is only logged. If the order still has unserved
                            // items, it is picked up again on the next tick.
                            var success = _orderServeService.ServeOrder(currentOrder);
                            if (success)
                            {
                                _logger.Information(
                                    "Заказ {OrderNumber} (DeliveryId: {DeliveryId}) переведен в статус 'Подано' по маркеру выдачи из транспортного API",
                                    currentOrder.Number, orderExternalId);
                            }
                            else
                            {
                                _logger.Warning(
                                    "Не удалось перевести заказ {OrderNumber} (DeliveryId: {DeliveryId}) в статус 'Подано' по маркеру выдачи из транспортного API",
                                    currentOrder.Number, orderExternalId);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The error is logged with the delivery id, and the loop moves on to the
                        // next order.
                        _logger.Error(ex,
                            "Ошибка при обработке статуса выдачи для заказа {OrderExternalId}",
                            orderExternalId);
                    }
                }
            }
            catch (Exception ex)
            {
                // This catches errors outside the per-order blocks, such as reading config,
                // listing kitchen orders or the batch call. Each of these ends the tick after
                // logging.
                Logger.Error(ex, "Ошибка в EfoodServedWorker");
            }
        }
    }
}
