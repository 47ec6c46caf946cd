/*
 * Turns a front-end order and its optional kitchen order into the root fields and payment list of
 * an OrderSnapshot. Status comes from IOrderStatusResolver, item rows from OrderItemsMapper, and
 * close info from OrderSnapshotIikoCloseInfoResolver. Delivery-only fields are read through an
 * IDeliveryOrder cast and stay null for ordinary orders. The terminal group id comes from the
 * kitchens of the order's items, with the host terminal group from IOperationService as the
 * fallback. The mapper keeps no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plugin.App.OrderSnapshotLivestate.Interfaces;
using Plugin.App.OrderSnapshotLivestate.Models;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Serilog;

namespace Plugin.App.OrderSnapshotLivestate.Services
{
    /// <summary>
    /// Базовый маппер: корневые поля снапшота и оплаты.
    /// Делегирует таблицу составляющих в <see cref="OrderItemsMapper"/>.
    /// </summary>
    public sealed class OrderCoreMapper
    {
        private readonly ILogger _logger;
        private readonly IOperationService _operationService;
        private readonly IOrderStatusResolver _orderStatusResolver;
        private readonly OrderItemsMapper _orderItemsMapper;

        public OrderCoreMapper(
            ILogger logger,
            IOperationService operationService,
            IOrderStatusResolver orderStatusResolver,
            OrderItemsMapper orderItemsMapper)
        {
            _logger = logger;
            _operationService = operationService;
            _orderStatusResolver = orderStatusResolver;
            _orderItemsMapper = orderItemsMapper;
        }

        /// <summary>
        /// kitchenOrder may be null; in that case KitchenOrderId is null and the status resolver
        /// also receives null.
        /// </summary>
        public OrderSnapshot MapCore(IOrder order, IKitchenOrder kitchenOrder)
        {
            // The cast yields null for non-delivery orders. That leaves Source and
            // ExpectedDeliverTime null and makes ResolveCheckSum fall back to the base order.
            var deliveryOrder = order as IDeliveryOrder;

            return new OrderSnapshot
            {
                OrderId = order.Id,
                OrderNumber = order.Number,
                TerminalGroupId = ResolveTerminalGroupId(order),
                Status = _orderStatusResolver.Resolve(order, kitchenOrder),
                OrderType = ResolveOrderType(order),
                Source = deliveryOrder?.OriginName,
                CheckSum = ResolveCheckSum(order, deliveryOrder),
                ExpectedDeliverTime = deliveryOrder?.ExpectedDeliverTime,
                KitchenOrderId = kitchenOrder?.Id,
                IsIikoClosed = OrderSnapshotIikoCloseInfoResolver.IsClosed(order),
                IikoClosedAtUtc = OrderSnapshotIikoCloseInfoResolver.ResolveClosedAtUtc(order),
                Payments = MapPayments(order),
                Items = _orderItemsMapper.MapItems(order)
            };
        }

        /// <summary>
        /// Example: a delivery order whose OrderType is null has a null orderServiceType. It
        /// matches neither branch, is logged at Debug, and maps to "delivery".
        /// </summary>
        public string ResolveOrderType(IOrder order)
        {
            if (!(order is IDeliveryOrder deliveryOrder))
            {
                return "restaurant"; // обычный ресторанный заказ (IOrder, не доставка)
            }

            // OrderType may be null, and comparing the nullable value with == is simply false for
            // null rather than throwing.
            OrderServiceTypes? orderServiceType = deliveryOrder.OrderType?.OrderServiceType;
            if (orderServiceType == OrderServiceTypes.DeliveryPickUp)
            {
                return "pickup";
            }

            if (orderServiceType == OrderServiceTypes.DeliveryByCourier)
            {
                return "delivery";
            }

            // Не размечен как самовывоз/доставка — это всё равно "доставка".
            _logger.Debug(
                "OrderCoreMapper: IDeliveryOrder {OrderId} с OrderServiceType={OrderServiceType}, маппинг в delivery",
                order.Id,
                orderServiceType);

            return "delivery";
        }

        /// <summary>
        /// Always returns a list, and an empty one when Payments is null or empty, so consumers
        /// never receive null payments.
        /// </summary>
        public IList<OrderPaymentSnapshot> MapPayments(IOrder order)
        {
            if (order.Payments == null || order.Payments.Count == 0)
            {
                return new List<OrderPaymentSnapshot>();
            }

            return order.Payments.Select(MapPayment).ToList();
        }

        /// <summary>
        /// When the payment type is null, every type-derived field is null. Kind and Status use the
        /// "D" format, which writes the enum's underlying integer rather than its name.
        /// </summary>
        private static OrderPaymentSnapshot MapPayment(IPaymentItem payment)
        {
            IPaymentType paymentType = payment.Type;
            return new OrderPaymentSnapshot
            {
                PaymentId = payment.Id,
                PaymentTypeId = paymentType?.Id,
                PaymentTypeName = paymentType?.Name,
                Kind = paymentType?.Kind.ToString("D"),
                Sum = payment.Sum,
                MinSum = payment.MinSum,
                MaxSum = payment.MaxSum,
                IsCombinable = paymentType?.IsCombinable,
                IsEnabled = paymentType?.IsEnabled,
                IsHidden = paymentType?.IsHidden,
                CanDisplayChange = paymentType?.CanDisplayChange,
                IsPreliminary = payment.IsPreliminary,
                IsExternal = payment.IsExternal,
                IsFiscalizedExternally = payment.IsFiscalizedExternally,
                IsProcessedExternally = payment.IsProcessedExternally,
                IsPrepay = payment.IsPrepay,
                Status = payment.Status.ToString("D"),
                PointOfSale = payment.PointOfSale?.Name,
                AdditionalData = payment.AdditionalData?.ToString(),
                OrganizationDetailsInfo = payment.OrganizationDetailsInfo?.ToString()
            };
        }

        /// <summary>
        /// A delivery order's ResultSum is read through the IDeliveryOrder reference; any other
        /// order uses the IOrder one.
        /// </summary>
        private static decimal ResolveCheckSum(IOrder order, IDeliveryOrder deliveryOrder)
        {
            return deliveryOrder != null
                ? deliveryOrder.ResultSum
                : order.ResultSum;
        }

        /// <summary>
        /// Example: items in kitchens of groups A, A and B give the distinct list {A, B}. Two ids
        /// log a warning and fall back to the host group. Items all in group A return A. Items with
        /// no kitchen group reach the host group without a warning. If the host group is null too,
        /// a warning is logged and Guid.Empty is returned.
        /// </summary>
        private Guid ResolveTerminalGroupId(IOrder order)
        {
            List<Guid> itemTerminalGroupIds = order.Items
                ?.Select(TryGetItemTerminalGroupId)
                .Where(id => id != Guid.Empty)
                .Distinct()
                .ToList();

            // When Items is null the ?. chain yields null, so an empty list is substituted to
            // reach the host-group fallback.
            if (itemTerminalGroupIds == null)
            {
                itemTerminalGroupIds = new List<Guid>();
            }

            if (itemTerminalGroupIds.Count == 1)
            {
                return itemTerminalGroupIds[0];
            }

            if (itemTerminalGroupIds.Count > 1)
            {
                _logger.Warning(
                    "OrderCoreMapper: у заказа {OrderId} найдено несколько TerminalGroupId ({TerminalGroupIds}), используется хостовая группа",
                    order.Id,
                    string.Join(", ", itemTerminalGroupIds));
            }

            ITerminalsGroup hostTerminalsGroup = _operationService.GetHostTerminalsGroup();
            if (hostTerminalsGroup != null)
            {
                return hostTerminalsGroup.Id;
            }

            _logger.Warning(
                "OrderCoreMapper: не удалось определить TerminalGroupId для заказа {OrderId}",
                order.Id);

            return Guid.Empty;
        }

        /// <summary>
        /// Only product and compound items are checked for a kitchen. Any other item kind, and any
        /// item lacking a kitchen or a terminal group, gives Guid.Empty, which the caller filters
        /// out.
        /// </summary>
        private static Guid TryGetItemTerminalGroupId(IOrderRootItem item)
        {
            if (item is IOrderProductItem productItem)
            {
                return productItem.Kitchen?.TerminalsGroup?.Id ?? Guid.Empty;
            }

            if (item is IOrderCompoundItem compoundItem)
            {
                return compoundItem.Kitchen?.TerminalsGroup?.Id ?? Guid.Empty;
            }

            return Guid.Empty;
        }
    }
}
