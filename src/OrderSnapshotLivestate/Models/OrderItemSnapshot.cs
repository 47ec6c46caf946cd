using System;
using System.Collections.Generic;

namespace Plugin.App.OrderSnapshotLivestate.Models
{
    /// <summary>
    /// Snapshot of one order line; Sum is published as given and is not recomputed here from Amount
    /// and Price.
    /// </summary>
    public sealed class OrderItemSnapshot
    {
        /// <summary>
        /// Идентификатор позиции.
        /// </summary>
        public Guid ItemId { get; set; }

        /// <summary>
        /// Вид позиции.
        /// </summary>
        public string Kind { get; set; }

        /// <summary>
        /// Идентификатор продукта.
        /// </summary>
        public Guid? ProductId { get; set; }

        /// <summary>
        /// Наименование позиции.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Пользовательское имя позиции.
        /// </summary>
        public string ProductCustomName { get; set; }

        /// <summary>
        /// Количество.
        /// </summary>
        public decimal Amount { get; set; }

        /// <summary>
        /// Цена.
        /// </summary>
        public decimal Price { get; set; }

        /// <summary>
        /// Себестоимость.
        /// </summary>
        public decimal Cost { get; set; }

        /// <summary>
        /// Сумма позиции.
        /// </summary>
        public decimal Sum { get; set; }

        /// <summary>
        /// Комментарий к позиции.
        /// </summary>
        public string Comment { get; set; }

        /// <summary>
        /// Курс подачи.
        /// </summary>
        public string Course { get; set; }

        /// <summary>
        /// Размер позиции.
        /// </summary>
        public string Size { get; set; }

        /// <summary>
        /// Статус позиции.
        /// </summary>
        public string Status { get; set; }

        /// <summary>
        /// Удалена ли позиция.
        /// </summary>
        public bool Deleted { get; set; }

        /// <summary>
        /// Идентификатор гостя.
        /// </summary>
        public Guid? GuestId { get; set; }

        /// <summary>
        /// Имя гостя.
        /// </summary>
        public string GuestName { get; set; }

        /// <summary>
        /// Идентификатор кухни.
        /// </summary>
        public Guid? KitchenId { get; set; }

        /// <summary>
        /// Имя кухни.
        /// </summary>
        public string KitchenName { get; set; }

        /// <summary>
        /// Идентификатор терминальной группы.
        /// </summary>
        public Guid? TerminalGroupId { get; set; }

        /// <summary>
        /// Состав позиции (compound).
        /// </summary>
        public CompoundItemSnapshot Compound { get; set; }

        /// <summary>
        /// Модификаторы позиции.
        /// </summary>
        public IList<OrderModifierSnapshot> Modifiers { get; set; } = new List<OrderModifierSnapshot>();

        /// <summary>
        /// Доступные простые модификаторы.
        /// </summary>
        public IList<AvailableSimpleModifierSnapshot> AvailableSimpleModifiers { get; set; } = new List<AvailableSimpleModifierSnapshot>();

        /// <summary>
        /// Доступные групповые модификаторы.
        /// </summary>
        public IList<AvailableGroupModifierSnapshot> AvailableGroupModifiers { get; set; } = new List<AvailableGroupModifierSnapshot>();
    }
}
