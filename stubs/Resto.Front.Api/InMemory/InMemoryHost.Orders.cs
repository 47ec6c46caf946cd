// Stand-in for iikoFront itself: what the cashier and the kitchen do to the in-memory host's orders.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;

namespace Resto.Front.Api.InMemory
{
    public sealed partial class InMemoryHost
    {
        private int _lastOrderNumber;

        /// <summary>Adds an order type.</summary>
        public IOrderType AddOrderType(string name, OrderServiceTypes orderServiceType)
        {
            var orderType = new OrderType { Id = Guid.NewGuid(), Name = name, OrderServiceType = orderServiceType };
            lock (Sync)
                OrderTypes.Add(orderType);
            return orderType;
        }

        /// <summary>Adds a cooking place type.</summary>
        public ICookingPlaceType AddCookingPlaceType(string name)
        {
            var cookingPlaceType = new CookingPlaceType { Id = Guid.NewGuid(), Name = name };
            lock (Sync)
                CookingPlaceTypes.Add(cookingPlaceType);
            return cookingPlaceType;
        }

        /// <summary>
        /// A cashier creates a hall order (no order type) and prints it to the kitchen: raises
        /// OrderChanged, then KitchenOrderChanged for its new kitchen order (all items Idle).
        /// </summary>
        public Order AddHallOrder(params OrderLine[] lines)
        {
            return AddOrder(new Order(), lines);
        }

        /// <summary>
        /// A delivery order (with its kitchen order) arrives, e.g. from an aggregator named
        /// <paramref name="originName"/>; events as <see cref="AddHallOrder"/>.
        /// </summary>
        public DeliveryOrder AddDeliveryOrder(IOrderType orderType, string originName, Guid? deliveryId, params OrderLine[] lines)
        {
            var order = new DeliveryOrder { OrderType = orderType, OriginName = originName, DeliveryId = deliveryId };
            return (DeliveryOrder)AddOrder(order, lines);
        }

        /// <summary>The current kitchen order of a base order, or null.</summary>
        public KitchenOrder GetKitchenOrderOf(Guid baseOrderId)
        {
            lock (Sync)
                return KitchenOrders.Values.FirstOrDefault(k => k.BaseOrderId == baseOrderId);
        }

        /// <summary>
        /// The kitchen sets the status of the kitchen items of the given root items of the order
        /// (all items when none are given), setting the processing times; raises KitchenOrderChanged.
        /// </summary>
        public KitchenOrder SetKitchenItemsStatus(Guid baseOrderId, KitchenOrderItemProcessingStatus status, params Guid[] orderItemIds)
        {
            var kitchenOrder = GetKitchenOrderOf(baseOrderId)
                               ?? throw new InvalidOperationException($"У заказа {baseOrderId} нет кухонного заказа");
            return _operations.SetKitchenStatus(
                kitchenOrder.Id,
                item => orderItemIds.Length == 0 || orderItemIds.Contains(item.BaseOrderItemId),
                status);
        }

        /// <summary>Another edit locks the order (or releases it): order writes then throw EntityAlreadyInUseException.</summary>
        public void LockOrder(Guid orderId, bool locked = true)
        {
            lock (Sync)
            {
                if (locked)
                    LockedOrders.Add(orderId);
                else
                    LockedOrders.Remove(orderId);
            }
        }

        private Order AddOrder(Order order, OrderLine[] lines)
        {
            var now = Now();
            var items = lines.Select(line => new OrderProductItem
            {
                Id = Guid.NewGuid(),
                Product = new Product { Id = Guid.NewGuid(), Name = line.ProductName, CookingPlaceType = line.CookingPlaceType },
                Amount = line.Amount,
                Price = line.Price,
                Kitchen = Kitchen,
                AssignedModifiers = line.Modifiers.Select(name => (IOrderModifierItem)new OrderModifierItem
                {
                    Id = Guid.NewGuid(),
                    Product = new Product { Id = Guid.NewGuid(), Name = name, CookingPlaceType = line.CookingPlaceType },
                    Amount = 1,
                    Kitchen = Kitchen
                }).ToArray()
            }).ToArray();

            order.Id = Guid.NewGuid();
            order.Revision = 1;
            order.Status = OrderStatus.New;
            order.Items = items;
            order.ResultSum = items.Sum(i => i.ResultSum);

            var kitchenOrder = new KitchenOrder
            {
                Id = Guid.NewGuid(),
                BaseOrderId = order.Id,
                Revision = 1,
                Items = items.Select(i => (IKitchenOrderCookingItem)new KitchenOrderItem
                {
                    Id = Guid.NewGuid(),
                    BaseOrderItemId = i.Id,
                    ProcessingStatus = KitchenOrderItemProcessingStatus.Idle,
                    Kitchen = Kitchen,
                    PrintTime = now
                }).ToArray()
            };

            lock (Sync)
            {
                order.Number = ++_lastOrderNumber;
                Orders.Add(order.Id, order);
                KitchenOrders.Add(kitchenOrder.Id, kitchenOrder);
            }

            NotificationHub.RaiseOrderChanged(order);
            NotificationHub.RaiseKitchenOrderChanged(kitchenOrder);
            return order;
        }
    }
}
