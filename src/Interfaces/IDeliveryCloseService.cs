using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Interfaces
{
    /// <summary>
    /// Сервис закрытия заказов самовывоза.
    /// </summary>
    public interface IDeliveryCloseService
    {
        /// <summary>
        /// Закрывает заказ самовывоза через PayOrder.
        /// Для самовывоза закрытие выполняется через PayOrder(isPaymentLocal: true) —
        /// только PayDelivery использует указатель кассовой операции DISHONING_SECTION_VIA_API,
        /// поэтому для самовывоза PayOrder является правильным методом.
        /// </summary>
        void CloseSelfDeliveryOrder(IDeliveryOrder deliveryOrder);
    }
}
