using System;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.OrderSnapshotLivestate.Services
{
    /// <summary>
    /// Формирует альтернативный ключ заказа для livestate-order.
    /// Пара {terminalGroupId}:{iiko номер} используется как альтернативный ключ заказа.
    /// </summary>
    public static class OrderSnapshotAlternativeKeyFormatter
    {
        /// <summary>
        /// Формат альтернативного ключа: <c>{terminalGroupId}:{orderNumber}</c> (без префикса).
        /// </summary>
        public static string Format(Guid terminalGroupId, int orderNumber)
        {
            // Example: group 1b4e28ba-2fa1-11d2-883f-0016d3cca427 and number 42 give
            // "1b4e28ba-2fa1-11d2-883f-0016d3cca427:42".
            return string.Format("{0:D}:{1}", terminalGroupId, orderNumber);
        }

        /// <summary>
        /// An empty terminal group id gives no key and a null out value; the order number is never
        /// checked, so zero or negative numbers still format.
        /// </summary>
        public static bool TryFormat(
            Guid terminalGroupId,
            int orderNumber,
            out string alternativeKey)
        {
            if (terminalGroupId == Guid.Empty)
            {
                alternativeKey = null;
                return false;
            }

            alternativeKey = Format(terminalGroupId, orderNumber);
            return true;
        }
    }
}
