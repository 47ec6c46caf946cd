using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App
{
    /// <summary>
    /// Чтение external data заказа из хранилища iikoFront.
    /// </summary>
    public static class OrderExternalDataExtensions
    {
        /// <summary>
        /// Значение external data заказа по ключу, или null: для null заказа, пустого ключа,
        /// отсутствующего ключа и когда хост не запущен. Reads through <see cref="PluginContext.Operations"/>,
        /// since an extension has no container.
        /// </summary>
        public static string TryGetOrderExternalDataByKey(this IOrder order, string key)
        {
            var operations = PluginContext.Operations;
            if (order == null || string.IsNullOrWhiteSpace(key) || operations == null)
            {
                return null;
            }

            return operations.TryGetOrderExternalDataByKey(order, key);
        }
    }
}
