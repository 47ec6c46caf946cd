using System;
using System.Collections.Generic;

namespace Plugin.App.OrderSnapshotLivestate.Models
{
    /// <summary>
    /// Полный снапшот состояния заказа для публикации в livestate-order.
    /// Имена свойств синхронизированы с жёсткой схемой TicketDto.md.
    /// </summary>
    public sealed class OrderSnapshot
    {
        /// <summary>
        /// Идентификатор заказа.
        /// </summary>
        public Guid OrderId { get; set; }

        /// <summary>
        /// Номер заказа.
        /// </summary>
        public int OrderNumber { get; set; }

        /// <summary>
        /// Идентификатор терминальной группы заказа.
        /// </summary>
        public Guid TerminalGroupId { get; set; }

        /// <summary>
        /// Статус заказа.
        /// </summary>
        public string Status { get; set; }

        /// <summary>
        /// Тип заказа.
        /// </summary>
        public string OrderType { get; set; }

        /// <summary>
        /// Источник заказа.
        /// </summary>
        public string Source { get; set; }

        /// <summary>
        /// Итоговая сумма позиций.
        /// </summary>
        public decimal CheckSum { get; set; }

        /// <summary>
        /// Ожидаемое время доставки.
        /// </summary>
        public DateTime? ExpectedDeliverTime { get; set; }

        /// <summary>
        /// Позиции заказа.
        /// </summary>
        public IList<OrderItemSnapshot> Items { get; set; } = new List<OrderItemSnapshot>();

        /// <summary>
        /// Идентификатор кухонного заказа, если он уже назначен.
        /// </summary>
        public Guid? KitchenOrderId { get; set; }

        /// <summary>
        /// Признак закрытия заказа в iiko (Front API <c>OrderStatus.Closed</c>).
        /// </summary>
        public bool IsIikoClosed { get; set; }

        /// <summary>
        /// Время закрытия заказа в iiko в UTC (из <c>IOrder.CloseTime</c>).
        /// </summary>
        public DateTime? IikoClosedAtUtc { get; set; }

        /// <summary>
        /// Платёжные данные заказа.
        /// </summary>
        public IList<OrderPaymentSnapshot> Payments { get; set; } = new List<OrderPaymentSnapshot>();

        /// <summary>
        /// Контекст самовыдачи.
        /// </summary>
        public PickupCellsSnapshot PickupCells { get; set; } = new PickupCellsSnapshot();

        /// <summary>
        /// Контекст лояльности.
        /// </summary>
        public LoyaltyContextSnapshot LoyaltyContext { get; set; } = new LoyaltyContextSnapshot();
    }
}
