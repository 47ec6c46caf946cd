namespace Plugin.App.OrderSnapshotLivestate.Models
{
    /// <summary>
    /// Контекст лояльности заказа.
    /// </summary>
    public sealed class LoyaltyContextSnapshot
    {
        /// <summary>
        /// Сумма скидки.
        /// </summary>
        public decimal DiscountSum { get; set; }

        /// <summary>
        /// Сумма бонусов.
        /// </summary>
        public decimal BonusSum { get; set; }
    }
}
