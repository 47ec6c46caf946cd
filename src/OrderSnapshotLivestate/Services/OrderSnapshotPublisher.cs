/*
 * Sends an order snapshot to the livestate orders client in up to three steps: set the sections,
 * register the alternative key, then close the order when iiko reports it closed. Two per-instance
 * dictionaries keyed by order id serve as claim sets, one for alternative keys and one for closes.
 * Once a step has succeeded it is skipped on later publishes of that order, and a failed step
 * removes its claim so that a later publish retries it. Every call in one publish shares a fresh
 * correlation id.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Clients.Orders.Livestate.Interfaces;
using Clients.Orders.Livestate.Models;
using Plugin.App.OrderSnapshotLivestate.Interfaces;
using Plugin.App.OrderSnapshotLivestate.Models;
using Serilog;

namespace Plugin.App.OrderSnapshotLivestate.Services
{
    /// <summary>
    /// Публикация снапшота в виде секций в livestate-order (см. TicketDto.md).
    /// </summary>
    public sealed class OrderSnapshotPublisher : IOrderSnapshotPublisher
    {
        private readonly ILogger _logger;
        private readonly IOrdersLivestateClient _ordersLivestateClient;
        private readonly OrderSnapshotSectionsPayloadBuilder _payloadBuilder;
        /// <summary>
        /// Order ids whose alternative key is registered or being registered. Only the keys matter;
        /// the byte value carries nothing.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, byte> _registeredAlternativeKeys;
        /// <summary>
        /// Order ids that are closed in livestate or have a close in flight. An entry leaves only
        /// when a close throws or returns null.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, byte> _closedInLivestate;

        /// <summary>
        /// Timeout in seconds, passed with every client call.
        /// </summary>
        private const int RequestTimeoutSec = 30;

        public OrderSnapshotPublisher(
            ILogger logger,
            IOrdersLivestateClient ordersLivestateClient,
            OrderSnapshotSectionsPayloadBuilder payloadBuilder)
        {
            _logger = logger;
            _ordersLivestateClient = ordersLivestateClient;
            _payloadBuilder = payloadBuilder;
            _registeredAlternativeKeys = new ConcurrentDictionary<Guid, byte>();
            _closedInLivestate = new ConcurrentDictionary<Guid, byte>();
        }

        public async Task PublishAsync(OrderSnapshot snapshot, CancellationToken cancellationToken)
        {
            if (snapshot == null)
            {
                return;
            }

            // A cancelled token stops the publish before anything is logged or sent.
            cancellationToken.ThrowIfCancellationRequested();

            // The local order id in hyphenated D format is the reference for setting sections. The
            // later calls may use the id that the service returns instead.
            var orderRef = snapshot.OrderId.ToString("D");
            // A new correlation id for each publish ties together the logs and up to three client
            // calls of this cycle.
            var correlationId = Guid.NewGuid().ToString("D");

            OrderSnapshotDiagnostics.LogPublishStart(_logger, snapshot, correlationId);

            var model = _payloadBuilder.BuildSectionsModel(snapshot);

            var response = await _ordersLivestateClient
                .SetSectionsAsync(orderRef, model, correlationId, RequestTimeoutSec)
                .ConfigureAwait(false);

            // A null response means the sections were not confirmed. No alternative key is
            // registered then, but a closed order still attempts the close, using the local id as
            // reference.
            if (response == null)
            {
                _logger.Warning(
                    "Livestate: SetSectionsAsync вернул null для заказа {OrderId}, correlationId={CorrelationId}",
                    snapshot.OrderId,
                    correlationId);

                if (snapshot.IsIikoClosed)
                {
                    await TryCloseOrderAsync(snapshot, orderRef, correlationId, cancellationToken).ConfigureAwait(false);
                }

                return;
            }

            // TouchedSectionKeys may be null; it is then logged as an empty string, and otherwise
            // joined with commas.
            _logger.Information(
                "Livestate: секции опубликованы для заказа {OrderId}, accepted={Accepted}, touchedKeys={TouchedSectionKeys}, correlationId={CorrelationId}",
                snapshot.OrderId,
                response.Accepted,
                response.TouchedSectionKeys != null
                    ? string.Join(", ", response.TouchedSectionKeys)
                    : string.Empty,
                correlationId);

            // Cancellation is checked again after the sections call, so a cancelled publish stops
            // before the follow-up calls.
            cancellationToken.ThrowIfCancellationRequested();

            // The id returned by the service is passed on as the canonical reference. A blank one
            // falls back to the local id inside the method.
            await TryRegisterAlternativeKeyAsync(snapshot, response.OrderId, correlationId, cancellationToken)
                .ConfigureAwait(false);

            if (snapshot.IsIikoClosed)
            {
                // Prefers the id returned by livestate. For example, a null or whitespace
                // response.OrderId falls back to snapshot.OrderId in D format.
                var orderIdForClose = string.IsNullOrWhiteSpace(response.OrderId)
                    ? snapshot.OrderId.ToString("D")
                    : response.OrderId;

                await TryCloseOrderAsync(snapshot, orderIdForClose, correlationId, cancellationToken)
                    .ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The flag is set before the call so two cycles cannot both close the same order; a null
        /// response or an exception clears it so the next publish tries again.
        /// </summary>
        private async Task TryCloseOrderAsync(
            OrderSnapshot snapshot,
            string orderRef,
            string correlationId,
            CancellationToken cancellationToken)
        {
            if (!_closedInLivestate.TryAdd(snapshot.OrderId, 0))
            {
                _logger.Debug(
                    "Livestate: CloseOrderAsync пропущен — заказ {OrderId} уже закрыт в livestate",
                    snapshot.OrderId);
                return;
            }

            CloseOrderResult response;
            try
            {
                // Checked inside the try, so a cancellation before the call also releases the
                // claim.
                cancellationToken.ThrowIfCancellationRequested();

                var model = BuildCloseOrderModel(snapshot);

                response = await _ordersLivestateClient
                    .CloseOrderAsync(orderRef, model, correlationId, RequestTimeoutSec)
                    .ConfigureAwait(false);
            }
            catch
            {
                // A cancelled or failed call undoes the claim as well, so a later publish retries.
                _closedInLivestate.TryRemove(snapshot.OrderId, out _);
                throw;
            }

            if (response == null)
            {
                _closedInLivestate.TryRemove(snapshot.OrderId, out _);

                _logger.Warning(
                    "Livestate: CloseOrderAsync вернул null для заказа {OrderId}, orderRef={OrderRef}, correlationId={CorrelationId}",
                    snapshot.OrderId,
                    orderRef,
                    correlationId);
                return;
            }

            _logger.Information(
                "Livestate: заказ закрыт OrderId={OrderId}, orderRef={OrderRef}, closed={Closed}, closedAt={ClosedAt}, correlationId={CorrelationId}",
                snapshot.OrderId,
                orderRef,
                response.Closed,
                response.ClosedAt,
                correlationId);
        }

        /// <summary>
        /// Without a close time in the snapshot, the model is sent without setting ClosedAt.
        /// </summary>
        private static CloseOrderModel BuildCloseOrderModel(OrderSnapshot snapshot)
        {
            return snapshot.IikoClosedAtUtc.HasValue
                ? new CloseOrderModel { ClosedAt = snapshot.IikoClosedAtUtc.Value }
                : new CloseOrderModel();
        }

        private async Task TryRegisterAlternativeKeyAsync(
            OrderSnapshot snapshot,
            string canonicalOrderId,
            string correlationId,
            CancellationToken cancellationToken)
        {
            // Claimed first so only one registration per order runs; each failure below, an
            // exception included, removes the claim.
            if (!_registeredAlternativeKeys.TryAdd(snapshot.OrderId, 0))
            {
                _logger.Debug(
                    "Livestate: RegisterAlternativeKeyAsync пропущен — ключ уже зарегистрирован для заказа {OrderId}",
                    snapshot.OrderId);
                return;
            }

            // An empty terminal group id gives no key. The claim is dropped so that a later
            // snapshot with a terminal group id can still register.
            if (!OrderSnapshotAlternativeKeyFormatter.TryFormat(
                    snapshot.TerminalGroupId,
                    snapshot.OrderNumber,
                    out var alternativeKey))
            {
                _registeredAlternativeKeys.TryRemove(snapshot.OrderId, out _);

                _logger.Warning(
                    "Livestate: альтернативный ключ не зарегистрирован для заказа {OrderId}: отсутствует terminalGroupId",
                    snapshot.OrderId);
                return;
            }

            // Same fallback as for closing: a blank canonical id is replaced by the local order
            // id.
            var orderRef = string.IsNullOrWhiteSpace(canonicalOrderId)
                ? snapshot.OrderId.ToString("D")
                : canonicalOrderId;

            bool useAlias;
            try
            {
                // Checked inside the try, so a cancellation also drops the claim.
                cancellationToken.ThrowIfCancellationRequested();

                useAlias = await _ordersLivestateClient
                    .RegisterAlternativeKeyAsync(orderRef, alternativeKey, correlationId, RequestTimeoutSec)
                    .ConfigureAwait(false);
            }
            catch
            {
                _registeredAlternativeKeys.TryRemove(snapshot.OrderId, out _);
                throw;
            }

            // A false result is treated like a failure: the claim is released and the next publish
            // retries the registration.
            if (!useAlias)
            {
                _registeredAlternativeKeys.TryRemove(snapshot.OrderId, out _);

                _logger.Warning(
                    "Livestate: RegisterAlternativeKeyAsync вернул false для заказа {OrderId}, alternativeKey={AlternativeKey}, correlationId={CorrelationId}",
                    snapshot.OrderId,
                    alternativeKey,
                    correlationId);
                return;
            }

            _logger.Information(
                "Livestate: зарегистрирован alternativeKey={AlternativeKey} для заказа {OrderId}, correlationId={CorrelationId}",
                alternativeKey,
                snapshot.OrderId,
                correlationId);
        }
    }
}
