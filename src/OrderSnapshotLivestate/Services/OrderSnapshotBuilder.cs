/*
 * Builds a complete OrderSnapshot for one order id. It loads the order through IOperationService
 * and finds the kitchen order whose BaseOrderId matches. OrderCoreMapper then fills the root
 * fields, pickup cells and loyalty context are added from their own mappers, and completion is
 * logged through OrderSnapshotDiagnostics. A missing order produces null, while a missing kitchen
 * order does not stop the build.
 */
using System;
using System.Linq;
using Plugin.App.OrderSnapshotLivestate.Interfaces;
using Plugin.App.OrderSnapshotLivestate.Models;
using Resto.Front.Api;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Serilog;

namespace Plugin.App.OrderSnapshotLivestate.Services
{
    /// <summary>
    /// Билдер снапшота заказа: корневые поля собираются в <see cref="OrderCoreMapper"/>,
    /// ячейки самовывоза и контекст лояльности — отдельными мапперами.
    /// </summary>
    public sealed class OrderSnapshotBuilder : IOrderSnapshotBuilder
    {
        private readonly ILogger _logger;
        private readonly IOperationService _operationService;
        private readonly OrderCoreMapper _orderCoreMapper;
        private readonly IPickupCellsMapper _pickupCellsMapper;
        private readonly ILoyaltyContextMapper _loyaltyContextMapper;

        public OrderSnapshotBuilder(
            ILogger logger,
            IOperationService operationService,
            OrderCoreMapper orderCoreMapper,
            IPickupCellsMapper pickupCellsMapper,
            ILoyaltyContextMapper loyaltyContextMapper)
        {
            _logger = logger;
            _operationService = operationService;
            _orderCoreMapper = orderCoreMapper;
            _pickupCellsMapper = pickupCellsMapper;
            _loyaltyContextMapper = loyaltyContextMapper;
        }

        /// <summary>
        /// Callers must handle a null return for an unknown order. Without a kitchen order the
        /// snapshot still builds, but with a null KitchenOrderId and a status computed without
        /// kitchen data.
        /// </summary>
        public OrderSnapshot Build(Guid baseOrderId)
        {
            var order = _operationService.GetOrderById(baseOrderId);
            if (order == null)
            {
                _logger.Debug("OrderSnapshotBuilder: заказ {BaseOrderId} не найден", baseOrderId);

                return null;
            }

            var kitchenOrder = TryGetKitchenOrder(baseOrderId);
            if (kitchenOrder == null)
            {
                _logger.Debug(
                    "OrderSnapshotBuilder: кухонный заказ для {BaseOrderId} не найден, снапшот собирается без кухни",
                    baseOrderId);
            }

            var snapshot = _orderCoreMapper.MapCore(order, kitchenOrder);
            // These two fields are assigned after MapCore, which does not fill them.
            snapshot.PickupCells = _pickupCellsMapper.Map(order);
            snapshot.LoyaltyContext = _loyaltyContextMapper.Map(order);
            OrderSnapshotDiagnostics.LogBuildCompleted(_logger, snapshot, kitchenOrder != null);

            return snapshot;
        }

        /// <summary>
        /// Scans every kitchen order and takes the first with a matching BaseOrderId, or null if
        /// none matches.
        /// </summary>
        private IKitchenOrder TryGetKitchenOrder(Guid baseOrderId)
        {
            return _operationService
                .GetKitchenOrders()
                .FirstOrDefault(kitchenOrder => kitchenOrder.BaseOrderId == baseOrderId);
        }
    }
}
