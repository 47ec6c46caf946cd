/*
 * Flags an order as problematic. The problem comment and the problem status are queued in one edit
 * session and applied by a single SubmitChanges call under the given credentials.
 */
using System;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors.Stubs;

namespace Plugin.App.Extensions
{
    /// <summary>
    /// Методы расширения для постановки заказов в статус «Проблемные».
    /// </summary>
    public static class OrderProblemExtensions
    {
        /// <summary>
        /// Устанавливает заказу статус «Проблемные» с указанным комментарием
        /// через IEditSession (официальный API iiko).
        /// </summary>
        public static void MarkDeliveryOrderAsProblematic(
            this IOperationService operationService,
            ICredentials credentials,
            IOrder order,
            string problemComment)
        {
            if (operationService == null) throw new ArgumentNullException(nameof(operationService));
            if (credentials == null) throw new ArgumentNullException(nameof(credentials));
            if (order == null) throw new ArgumentNullException(nameof(order));

            // The session is created before the cast is checked, so an order that is not a
            // delivery stub throws after creation with nothing submitted.
            var session = operationService.CreateEditSession();

            var deliveryStub = order as IDeliveryOrderStub;
            
            if (deliveryStub == null)
                throw new ArgumentException("Не удалось привести заказ к IDeliveryOrderStub", nameof(order));

            // The comment is passed as given; it is not checked for null or blank.
            session.ChangeDeliveryProblemComment(problemComment, deliveryStub);

            session.ChangeDeliveryProblemStatus(true, deliveryStub);

            // Both queued changes are applied together in this one submit.
            operationService.SubmitChanges(session, credentials);
        }
    }
}
