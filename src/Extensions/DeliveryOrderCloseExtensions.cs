/*
 * Closes a pickup order by paying it through the operation service, with one retry. The first
 * PayOrder call passes true as the second argument. An edit-lock conflict counts as success. Any
 * other failure is logged, the thread waits 1.5 s, and the order is re-read by id. If it is still
 * open and still a delivery order, PayOrder is retried with false. If the re-read shows it closed,
 * the original error is swallowed; otherwise that error is rethrown. Each helper does its own
 * GetOrderById lookup, so the two checks can see different states.
 */
using System;
using System.Threading;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Data.Security;
using Serilog;

namespace Plugin.App.Extensions
{
    /// <summary>
    /// Методы расширения IDeliveryOrder для закрытия заказа самовывоза.
    /// </summary>
    public static class DeliveryOrderCloseExtensions
    {
        /// <summary>
        /// Закрывает заказ как самовывоз через PayOrder с правильной кассовой операцией.
        /// Для самовывоза закрытие выполняется через PayOrder(isPaymentLocal: true) —
        /// только PayDelivery использует указатель кассовой операции DISHONING_SECTION_VIA_API,
        /// поэтому для самовывоза PayOrder является правильным методом.
        /// </summary>
        /// <param name="deliveryOrder">Заказ самовывоза (IDeliveryOrder).</param>
        /// <param name="operationService">Сервис операций.</param>
        /// <param name="credentials">Учётные данные для операции.</param>
        /// <param name="logger">Логгер.</param>
        public static void CloseAsSelfDelivery(
            this IDeliveryOrder deliveryOrder,
            IOperationService operationService,
            ICredentials credentials,
            ILogger logger)
        {
            if (deliveryOrder == null) throw new ArgumentNullException(nameof(deliveryOrder));

            // The id is captured before the try so the catch blocks can log it and re-read the
            // order without relying on the original reference.
            Guid orderId = deliveryOrder.Id;

            try
            {
                operationService.PayOrder(deliveryOrder, true, credentials, null);
                return;
            }
            catch (EntityAlreadyInUseException ex)
            {
                // A lock on the edit session returns normally instead of rethrowing, so the caller
                // treats the close as done.
                logger.Information(ex,
                    "Заказ {OrderId}: блокировка сессии редактирования при PayOrder(isPaymentLocal: true). Вероятно закрытие на другом терминале — не считаем ошибкой.",
                    orderId);
                return;
            }
            catch (Exception ex)
            {
                logger.Error(ex,
                    "Ошибка при закрытии заказа самовывоза {OrderId} через PayOrder(isPaymentLocal: true)",
                    orderId);
                // Blocks the calling thread for 1.5 s before the order is looked up again.
                Thread.Sleep(1500);

                // Null here means the order was not found, is already closed, or is not a delivery
                // order; all three fall through to the closed check below.
                var refreshedOrder = TryGetOpenSelfDeliveryOrder(operationService, orderId, logger);
                if (refreshedOrder != null)
                {
                    try
                    {
                        logger.Information(
                            "Повтор закрытия заказа {OrderId} через PayOrder(isPaymentLocal: false) после паузы и обновления ссылки на заказ.",
                            orderId);
                        // The retry uses the freshly read order reference rather than the one that
                        // failed, and passes false as the second argument.
                        operationService.PayOrder(refreshedOrder, false, credentials, null);
                        return;
                    }
                    catch (EntityAlreadyInUseException ex2)
                    {
                        logger.Information(ex2,
                            "Заказ {OrderId}: блокировка сессии при PayOrder(isPaymentLocal: false). Вероятно закрытие на другом терминале — не считаем ошибкой.",
                            orderId);
                        return;
                    }
                    catch (Exception ex2)
                    {
                        logger.Error(ex2,
                            "Ошибка при закрытии заказа {OrderId} через PayOrder(isPaymentLocal: false). Для самовывоза закрытие возможно только через PayOrder.",
                            orderId);
                        // Rethrows the retry's exception; the first failure survives only in the
                        // earlier log entry.
                        throw;
                    }
                }

                // Reached only when no open delivery order came back. Closed means the earlier
                // failure did not matter. A missing order, or an open order that is not a delivery
                // order, leads to the rethrow below.
                if (IsOrderClosed(operationService, orderId))
                {
                    logger.Information(
                        "Заказ {OrderId} уже закрыт после ошибки PayOrder(true) — повтор не требуется.",
                        orderId);
                    return;
                }

                // Bare throw rethrows the first PayOrder exception with its stack trace intact.
                throw;
            }
        }

        private static IDeliveryOrder TryGetOpenSelfDeliveryOrder(IOperationService operationService, Guid orderId, ILogger logger)
        {
            // Missing orders are logged as a warning so a skipped retry leaves a trace.
            var order = operationService.GetOrderById(orderId);
            if (order == null)
            {
                logger.Warning("GetOrderById({OrderId}) вернул null перед повтором PayOrder.", orderId);
                return null;
            }

            if (order.Status == OrderStatus.CLOSED)
                return null;

            // An open order that is not an IDeliveryOrder yields null, the same as a closed one.
            return order as IDeliveryOrder;
        }

        private static bool IsOrderClosed(IOperationService operationService, Guid orderId)
        {
            var order = operationService.GetOrderById(orderId);
            // A missing order counts as not closed, which makes the caller rethrow.
            return order != null && order.Status == OrderStatus.CLOSED;
        }
    }
}
