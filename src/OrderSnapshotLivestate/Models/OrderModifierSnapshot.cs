using System;

namespace Plugin.App.OrderSnapshotLivestate.Models
{
    /// <summary>
    /// Снапшот модификатора.
    /// </summary>
    public sealed class OrderModifierSnapshot
    {
        /// <summary>
        /// Идентификатор модификатора.
        /// </summary>
        public Guid ModifierId { get; set; }

        /// <summary>
        /// Идентификатор продукта.
        /// </summary>
        public Guid? ProductId { get; set; }

        /// <summary>
        /// Наименование.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Идентификатор продуктовой группы.
        /// </summary>
        public Guid? ProductGroupId { get; set; }

        /// <summary>
        /// Имя группы.
        /// </summary>
        public string ProductGroupName { get; set; }

        /// <summary>
        /// Количество.
        /// </summary>
        public decimal Amount { get; set; }

        /// <summary>
        /// Оплачиваемое количество.
        /// </summary>
        public decimal PayableAmount { get; set; }

        /// <summary>
        /// Цена.
        /// </summary>
        public decimal? Price { get; set; }

        /// <summary>
        /// Себестоимость.
        /// </summary>
        public decimal? Cost { get; set; }

        /// <summary>
        /// Сумма.
        /// </summary>
        public decimal? Sum { get; set; }

        /// <summary>
        /// Удалён ли модификатор.
        /// </summary>
        public bool Deleted { get; set; }

        /// <summary>
        /// Идентификатор кухни.
        /// </summary>
        public Guid? KitchenId { get; set; }

        /// <summary>
        /// Идентификатор терминальной группы.
        /// </summary>
        public Guid? TerminalGroupId { get; set; }
    }
}
