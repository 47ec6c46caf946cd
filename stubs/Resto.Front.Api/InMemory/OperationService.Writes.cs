// Stand-in for iikoFront's operation service: the writes of the in-memory host, with their echo events.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Exceptions;

namespace Resto.Front.Api.InMemory
{
    internal sealed partial class OperationService
    {
        public void SubmitChanges(IEditSession editSession, ICredentials credentials)
        {
            RequireCredentials(credentials);
            var session = editSession as EditSession
                          ?? throw new ArgumentException("Сессия редактирования создана не этим хостом", nameof(editSession));
            var changes = session.Changes.ToList();
            session.Changes.Clear();

            var updated = new List<Order>();
            lock (_host.Sync)
            {
                // Every order is checked before any is changed, so the session applies in one step.
                var stored = changes.Select(c => c.Order).Distinct().Select(GetStoredForWrite).ToList();
                foreach (var order in stored.Distinct())
                {
                    var copy = (DeliveryOrder)order.Copy();
                    foreach (var change in changes.Where(c => c.Order.Id == order.Id))
                        change.Change(copy);
                    updated.Add(Store(copy));
                }
            }

            foreach (var order in updated)
                _host.NotificationHub.RaiseOrderChanged(order);
        }

        /// <summary>
        /// In this stub, paying only closes the order and stamps CloseTime from the host clock;
        /// isPaymentLocal and paymentData are ignored, so no payment is recorded, unlike iikoFront,
        /// where the payment itself is processed.
        /// </summary>
        public void PayOrder(IOrder order, bool isPaymentLocal, ICredentials credentials, object paymentData)
        {
            RequireCredentials(credentials);
            WriteOrder(order, copy =>
            {
                if (copy.Status == OrderStatus.Closed)
                    throw new InvalidOperationException($"Заказ №{copy.Number} уже закрыт");
                copy.Status = OrderStatus.Closed;
                copy.CloseTime = _host.Now();
            });
        }

        public void ChangeOrderComment(string comment, IOrder order, ICredentials credentials)
        {
            RequireCredentials(credentials);
            WriteOrder(order, copy =>
            {
                if (copy is DeliveryOrder)
                    throw new InvalidOperationException($"Комментарий заказа доставки №{copy.Number} меняется через ChangeDeliveryComment");
                copy.Comment = comment;
            });
        }

        public void ChangeDeliveryComment(string comment, IDeliveryOrder order, ICredentials credentials)
        {
            RequireCredentials(credentials);
            WriteOrder(order, copy => copy.Comment = comment);
        }

        public void AddOrUpdateOrderExternalData(IOrder order, string key, string value, bool isPublic)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            WriteOrder(order, copy => copy.ExternalData = ExternalDataEntry.With(copy.ExternalData, key, value, isPublic));
        }

        /// <summary>
        /// The modifiers argument is ignored in this stub: only cooking items whose ids are passed
        /// get the new status, unlike iikoFront, which changes the status of the given modifiers as
        /// well.
        /// </summary>
        public bool ChangeKitchenOrderItemsProcessingStatus(
            IKitchenOrder kitchenOrder,
            IReadOnlyList<IKitchenOrderCookingItem> items,
            IReadOnlyList<IKitchenOrderModifierItem> modifiers,
            KitchenOrderItemProcessingStatus status)
        {
            if (kitchenOrder == null) return false;
            // Applied to the current state by kitchen-order id and item id; the revision of the
            // passed instance is not checked.
            var itemIds = new HashSet<Guid>((items ?? new IKitchenOrderCookingItem[0]).Select(i => i.Id));
            return SetKitchenStatus(kitchenOrder.Id, item => itemIds.Contains(item.Id), status) != null;
        }

        public void AddOrUpdateKitchenOrderExternalData(IKitchenOrder kitchenOrder, string key, string value, bool isPublic)
        {
            if (kitchenOrder == null) throw new ArgumentNullException(nameof(kitchenOrder));
            if (key == null) throw new ArgumentNullException(nameof(key));
            KitchenOrder copy;
            lock (_host.Sync)
            {
                if (!_host.KitchenOrders.TryGetValue(kitchenOrder.Id, out var stored))
                    throw new EntityNotFoundException($"Кухонный заказ {kitchenOrder.Id} не найден");
                copy = stored.Copy();
                copy.ExternalData = ExternalDataEntry.With(stored.ExternalData, key, value, isPublic);
                copy.Revision = stored.Revision + 1;
                _host.KitchenOrders[copy.Id] = copy;
            }

            _host.NotificationHub.RaiseKitchenOrderChanged(copy);
        }

        /// <summary>
        /// Sets the status of the matching items of the kitchen order and raises KitchenOrderChanged;
        /// null when the kitchen order is unknown or no item matches.
        /// </summary>
        internal KitchenOrder SetKitchenStatus(Guid kitchenOrderId, Func<IKitchenOrderCookingItem, bool> match, KitchenOrderItemProcessingStatus status)
        {
            KitchenOrder copy;
            lock (_host.Sync)
            {
                if (!_host.KitchenOrders.TryGetValue(kitchenOrderId, out var stored))
                    return null;
                var now = _host.Now();
                var matched = false;
                var items = stored.Items.Cast<KitchenOrderItem>().Select(item =>
                {
                    if (!match(item)) return item;
                    matched = true;
                    return item.WithStatus(status, now);
                }).ToArray<IKitchenOrderCookingItem>();
                if (!matched)
                    return null;

                copy = stored.Copy();
                copy.Items = items;
                copy.Revision = stored.Revision + 1;
                _host.KitchenOrders[copy.Id] = copy;
            }

            _host.NotificationHub.RaiseKitchenOrderChanged(copy);
            return copy;
        }

        /// <summary>Checks the instance, changes a copy of the stored order, stores it and raises OrderChanged.</summary>
        private void WriteOrder(IOrder order, Action<Order> change)
        {
            Order updated;
            lock (_host.Sync)
            {
                var copy = GetStoredForWrite(order).Copy();
                change(copy);
                updated = Store(copy);
            }

            _host.NotificationHub.RaiseOrderChanged(updated);
        }

        /// <summary>
        /// The stored order for a write with this instance: unknown → EntityNotFoundException,
        /// locked → EntityAlreadyInUseException, instance older than the stored order → EntityModifiedException.
        /// </summary>
        private Order GetStoredForWrite(IOrder order)
        {
            if (order == null) throw new ArgumentNullException(nameof(order));
            var given = order as Order ?? throw new ArgumentException("Заказ получен не от этого хоста", nameof(order));
            if (!_host.Orders.TryGetValue(given.Id, out var stored))
                throw new EntityNotFoundException($"Заказ {given.Id} не найден");
            if (_host.LockedOrders.Contains(given.Id))
                throw new EntityAlreadyInUseException($"Заказ №{stored.Number} редактируется на другом терминале");
            if (given.Revision < stored.Revision)
                throw new EntityModifiedException($"Заказ №{stored.Number} изменён (ревизия {given.Revision}, текущая {stored.Revision})");
            return stored;
        }

        private Order Store(Order copy)
        {
            copy.Revision++;
            _host.Orders[copy.Id] = copy;
            return copy;
        }

        private static void RequireCredentials(ICredentials credentials)
        {
            if (credentials == null) throw new ArgumentNullException(nameof(credentials));
        }
    }
}
