using System;
using System.Collections.Generic;

namespace Plugin.App.OrderSnapshotLivestate.Models
{
    /// <summary>
    /// Снапшот компонента compound-блюда.
    /// </summary>
    public sealed class CompoundComponentSnapshot
    {
        /// <summary>
        /// Идентификатор компонента.
        /// </summary>
        public Guid ComponentId { get; set; }

        /// <summary>
        /// Идентификатор продукта.
        /// </summary>
        public Guid? ProductId { get; set; }

        /// <summary>
        /// Имя компонента.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Пользовательское имя.
        /// </summary>
        public string ProductCustomName { get; set; }

        /// <summary>
        /// Цена.
        /// </summary>
        public decimal Price { get; set; }

        /// <summary>
        /// Себестоимость.
        /// </summary>
        public decimal Cost { get; set; }

        /// <summary>
        /// Сумма.
        /// </summary>
        public decimal Sum { get; set; }

        /// <summary>
        /// Процент НДС.
        /// </summary>
        public decimal? TaxPercent { get; set; }

        /// <summary>
        /// Модификаторы.
        /// </summary>
        public IList<OrderModifierSnapshot> Modifiers { get; set; } = new List<OrderModifierSnapshot>();
    }
}
