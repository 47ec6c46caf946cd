/*
 * Reads and writes order external data and terminal custom data through the host's operation
 * service. Values written public with SwitchPublicToPrivateWhenOrderClosed are also remembered,
 * keyed by order id and key, each with its own expiry. A subscription to order changes, run on the
 * task pool, rewrites an order's unexpired remembered values as private once the order reaches
 * Closed status.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Models.CacheOptions;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Serilog;

namespace Plugin.Sdk.Services
{
    /// <summary>
    /// External data over the host. Values written with SwitchPublicToPrivateWhenOrderClosed are
    /// remembered for their expiration and rewritten once as private when their order closes.
    /// </summary>
    public class ExternalDataService : IExternalDataService, IDisposable
    {
        private readonly IOperationService _operationService;
        private readonly ILogger _logger;
        /// <summary>
        /// A second write of the same order and key replaces the entry and so restarts its
        /// lifetime.
        /// </summary>
        private readonly ConcurrentDictionary<(Guid OrderId, string Key), RememberedValue> _remembered =
            new ConcurrentDictionary<(Guid, string), RememberedValue>();
        private readonly IDisposable _subscription;

        public ExternalDataService(IOperationService operationService, INotificationService notificationService, ILogger logger)
        {
            _operationService = operationService;
            _logger = logger;
            // Events leave the notifying thread before SwitchToPrivate makes its host calls; the
            // subscription lasts until Dispose.
            _subscription = notificationService.OrderChanged
                .Where(e => e?.Entity != null && e.Entity.Status == OrderStatus.Closed)
                .ObserveOn(TaskPoolScheduler.Default)
                .Subscribe(e => SwitchToPrivate(e.Entity));
        }

        /// <inheritdoc />
        public string TryGetOrderExternalData(string key, IOrder order)
        {
            if (order == null || string.IsNullOrEmpty(key))
            {
                return null;
            }

            if (_remembered.TryGetValue((order.Id, key), out var remembered))
            {
                // A read extends the lifetime only when it slides; the value returned still comes
                // from the host.
                remembered.Touch();
            }

            return _operationService.TryGetOrderExternalDataByKey(order, key);
        }

        /// <inheritdoc />
        public void SetOrderExternalData(string key, string value, IOrder order, ExternalDataCacheOptions options)
        {
            _operationService.AddOrUpdateOrderExternalData(order, key, value, options?.IsPublic ?? true);
            // Private writes and null options are not remembered, so such values are never
            // switched at close.
            if (options?.SwitchPublicToPrivateWhenOrderClosed == true && options.IsPublic)
            {
                // Expired entries of orders that never close are removed only here.
                foreach (var expired in _remembered.Where(x => x.Value.IsExpired).ToList())
                {
                    _remembered.TryRemove(expired.Key, out _);
                }

                _remembered[(order.Id, key)] = new RememberedValue(value, options.ExpirationOptions);
            }
        }

        /// <inheritdoc />
        public string TryGetCustomData(string key) => _operationService.TryGetCustomData(key);

        /// <inheritdoc />
        public void SetCustomData(string key, string value) => _operationService.AddOrUpdateCustomData(key, value);

        private void SwitchToPrivate(IOrder order)
        {
            foreach (var entry in _remembered.Where(x => x.Key.OrderId == order.Id).ToList())
            {
                // TryRemove lets each entry be switched at most once, even when two close events
                // run at once; an expired entry is dropped without a rewrite.
                if (!_remembered.TryRemove(entry.Key, out var remembered) || remembered.IsExpired)
                {
                    continue;
                }

                try
                {
                    // The order is re-read by id so the write goes to the host's current instance.
                    _operationService.AddOrUpdateOrderExternalData(_operationService.GetOrderById(order.Id), entry.Key.Key, remembered.Value, false);
                }
                catch (Exception ex)
                {
                    // The entry is already removed, so a failed rewrite is not tried again.
                    _logger.Warning(ex, "Не удалось сделать external data {Key} заказа {OrderId} приватными", entry.Key.Key, order.Id);
                }
            }
        }

        public void Dispose() => _subscription.Dispose();

        private sealed class RememberedValue
        {
            private readonly CacheExpirationOptions _expiration;
            private DateTime _expiresAt;

            public RememberedValue(string value, CacheExpirationOptions expiration)
            {
                Value = value;
                _expiration = expiration;
                Touch();
            }

            public string Value { get; }

            public bool IsExpired => DateTime.UtcNow > _expiresAt;

            /// <summary>Starts the lifetime again; on later uses only when it slides.</summary>
            public void Touch()
            {
                // The first call always sets the expiry, later ones only when sliding: with 30
                // minutes, a value written at t expires at t+30 min, and a read at t+20 min moves
                // that to t+50 min.
                if (_expiresAt == default || _expiration?.UseSlidingExpiration == true)
                {
                    // Without expiration options the value never expires.
                    _expiresAt = _expiration == null ? DateTime.MaxValue : DateTime.UtcNow + _expiration.CacheExpiration;
                }
            }
        }
    }
}
