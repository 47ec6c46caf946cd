using System;

namespace Plugin.App.OrderSnapshotLivestate.Models
{
    /// <summary>
    /// Снапшот платежа.
    /// </summary>
    public sealed class OrderPaymentSnapshot
    {
        /// <summary>
        /// Идентификатор платежа.
        /// </summary>
        public Guid PaymentId { get; set; }

        /// <summary>
        /// Сумма платежа.
        /// </summary>
        public decimal Sum { get; set; }

        /// <summary>
        /// Минимальная сумма.
        /// </summary>
        public decimal? MinSum { get; set; }

        /// <summary>
        /// Максимальная сумма.
        /// </summary>
        public decimal? MaxSum { get; set; }

        /// <summary>
        /// Статус платежа.
        /// </summary>
        public string Status { get; set; }

        /// <summary>
        /// Дополнительные данные платежа.
        /// </summary>
        public string AdditionalData { get; set; }

        /// <summary>
        /// Идентификатор типа оплаты.
        /// </summary>
        public Guid? PaymentTypeId { get; set; }

        /// <summary>
        /// Имя типа оплаты.
        /// </summary>
        public string PaymentTypeName { get; set; }

        /// <summary>
        /// Вид платежа.
        /// </summary>
        public string Kind { get; set; }

        /// <summary>
        /// Может ли платеж комбинироваться.
        /// </summary>
        public bool? IsCombinable { get; set; }

        /// <summary>
        /// Включен ли платеж.
        /// </summary>
        public bool? IsEnabled { get; set; }

        /// <summary>
        /// Скрыт ли платеж.
        /// </summary>
        public bool? IsHidden { get; set; }

        /// <summary>
        /// Может ли отображаться сдача.
        /// </summary>
        public bool? CanDisplayChange { get; set; }

        /// <summary>
        /// Является ли платеж предварительным.
        /// </summary>
        public bool IsPreliminary { get; set; }

        /// <summary>
        /// Является ли платеж внешним.
        /// </summary>
        public bool IsExternal { get; set; }

        /// <summary>
        /// Фискализируется ли платеж внешне.
        /// </summary>
        public bool IsFiscalizedExternally { get; set; }

        /// <summary>
        /// Обрабатывается ли платеж внешне.
        /// </summary>
        public bool IsProcessedExternally { get; set; }

        /// <summary>
        /// Является ли платеж предоплатой.
        /// </summary>
        public bool IsPrepay { get; set; }

        /// <summary>
        /// Точка продажи.
        /// </summary>
        public string PointOfSale { get; set; }

        /// <summary>
        /// Информация о реквизитах организации.
        /// </summary>
        public string OrganizationDetailsInfo { get; set; }
    }
}
