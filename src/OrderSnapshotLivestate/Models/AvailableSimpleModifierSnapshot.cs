using System;

namespace Plugin.App.OrderSnapshotLivestate.Models
{
    /// <summary>
    /// Снапшот доступного простого модификатора.
    /// </summary>
    public sealed class AvailableSimpleModifierSnapshot
    {
        /// <summary>
        /// Идентификатор продукта-модификатора.
        /// </summary>
        public Guid? ProductId { get; set; }

        /// <summary>
        /// Наименование.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Минимальное количество.
        /// </summary>
        public int MinimumAmount { get; set; }

        /// <summary>
        /// Максимальное количество.
        /// </summary>
        public int MaximumAmount { get; set; }

        /// <summary>
        /// Количество по умолчанию.
        /// </summary>
        public int DefaultAmount { get; set; }

        /// <summary>
        /// Бесплатное количество.
        /// </summary>
        public int FreeOfChargeAmount { get; set; }

        /// <summary>
        /// Не зависит ли количество модификатора от количества родительской позиции.
        /// </summary>
        public bool AmountIndependentOfParentAmount { get; set; }
    }
}
