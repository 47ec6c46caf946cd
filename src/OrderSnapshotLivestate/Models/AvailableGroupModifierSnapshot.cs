using System;
using System.Collections.Generic;

namespace Plugin.App.OrderSnapshotLivestate.Models
{
    /// <summary>
    /// Снапшот доступного модификатора-группы.
    /// </summary>
    public sealed class AvailableGroupModifierSnapshot
    {
        /// <summary>
        /// Идентификатор продуктовой группы.
        /// </summary>
        public Guid? ProductGroupId { get; set; }

        /// <summary>
        /// Имя группы.
        /// </summary>
        public string ProductGroupName { get; set; }

        /// <summary>
        /// Минимальное количество.
        /// </summary>
        public int MinimumAmount { get; set; }

        /// <summary>
        /// Максимальное количество.
        /// </summary>
        public int MaximumAmount { get; set; }

        /// <summary>
        /// Элементы группы.
        /// </summary>
        public IList<AvailableSimpleModifierSnapshot> Items { get; set; } = new List<AvailableSimpleModifierSnapshot>();
    }
}
