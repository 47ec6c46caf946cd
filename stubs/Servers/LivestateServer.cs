// Stand-in for the livestate-order server: keeps per order the sections, alternative keys and close times it receives.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace Servers
{
    /// <summary>
    /// Livestate server on 127.0.0.1. Requests (JSON, as sent by Clients.Orders.Livestate.OrdersLivestateClient):
    /// POST /orders/{ref}/sections {"Sections":{key:section}} upserts the sections and answers
    /// {"Accepted","TouchedSectionKeys","OrderId"}; POST /orders/{ref}/alternative-keys {"AlternativeKey"};
    /// POST /orders/{ref}/close {"ClosedAt"} answers {"Closed","ClosedAt"}; GET /orders/{ref} shows what
    /// is held. {ref} is the order id or one of its alternative keys.
    /// </summary>
    public sealed class LivestateServer : LoopbackHttpServer
    {
        private readonly object _sync = new object();
        private readonly Dictionary<string, Dictionary<string, JToken>> _sections =
            new Dictionary<string, Dictionary<string, JToken>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _orderIdsByAlternativeKey =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<(string OrderId, string AlternativeKey)> _alternativeKeys = new List<(string, string)>();
        private readonly List<(string OrderId, DateTime? ClosedAt)> _closeTimes = new List<(string, DateTime?)>();

        /// <param name="port">Port to listen on; 0 picks a free one.</param>
        public LivestateServer(int port = 0)
            : base(port)
        {
        }

        /// <summary>Ids of the orders that have sections.</summary>
        public IReadOnlyList<string> OrderIds
        {
            get
            {
                lock (_sync)
                {
                    return _sections.Keys.ToList();
                }
            }
        }

        /// <summary>Every alternative-key registration received, in order (repeats included).</summary>
        public IReadOnlyList<(string OrderId, string AlternativeKey)> AlternativeKeys
        {
            get
            {
                lock (_sync)
                {
                    return _alternativeKeys.ToList();
                }
            }
        }

        /// <summary>Every close received, in order (repeats included); ClosedAt as sent (UTC), or null.</summary>
        public IReadOnlyList<(string OrderId, DateTime? ClosedAt)> CloseTimes
        {
            get
            {
                lock (_sync)
                {
                    return _closeTimes.ToList();
                }
            }
        }

        /// <summary>
        /// A copy of the sections held for the order (by id or alternative key), or null.
        /// </summary>
        public IReadOnlyDictionary<string, JToken> Sections(string orderRef)
        {
            lock (_sync)
            {
                var orderId = Resolve(orderRef);
                return orderId == null
                    ? null
                    : _sections[orderId].ToDictionary(s => s.Key, s => s.Value.DeepClone());
            }
        }

        /// <inheritdoc />
        protected override (HttpStatusCode Status, object Body) Handle(string method, string[] segments, JObject body, HttpListenerRequest request)
        {
            if (segments.Length < 2 || segments[0] != "orders")
            {
                return (HttpStatusCode.NotFound, null);
            }

            var orderRef = segments[1];
            var action = segments.Length == 3 ? segments[2] : null;
            lock (_sync)
            {
                if (method == "GET" && segments.Length == 2)
                {
                    var orderId = Resolve(orderRef);
                    return orderId == null
                        ? (HttpStatusCode.NotFound, null)
                        : (HttpStatusCode.OK, new
                        {
                            OrderId = orderId,
                            Sections = _sections[orderId],
                            AlternativeKeys = _alternativeKeys.Where(k => k.OrderId == orderId).Select(k => k.AlternativeKey),
                            CloseTimes = _closeTimes.Where(c => c.OrderId == orderId).Select(c => c.ClosedAt)
                        });
                }

                if (method != "POST" || action == null)
                {
                    return (HttpStatusCode.NotFound, null);
                }

                switch (action)
                {
                    case "sections":
                        return SetSections(orderRef, body?["Sections"] as JObject);
                    case "alternative-keys":
                        return RegisterAlternativeKey(orderRef, body?.Value<string>("AlternativeKey"));
                    case "close":
                        return Close(orderRef, body?.Value<string>("ClosedAt"));
                    default:
                        return (HttpStatusCode.NotFound, null);
                }
            }
        }

        private (HttpStatusCode, object) SetSections(string orderRef, JObject sections)
        {
            if (sections == null)
            {
                return BadRequest("Sections is required");
            }

            var orderId = Resolve(orderRef) ?? orderRef;
            if (!_sections.TryGetValue(orderId, out var held))
            {
                held = new Dictionary<string, JToken>();
                _sections[orderId] = held;
            }

            foreach (var section in sections.Properties())
            {
                held[section.Name] = section.Value.DeepClone();
            }

            return (HttpStatusCode.OK, new
            {
                Accepted = true,
                TouchedSectionKeys = sections.Properties().Select(p => p.Name).ToList(),
                OrderId = orderId
            });
        }

        private (HttpStatusCode, object) RegisterAlternativeKey(string orderRef, string alternativeKey)
        {
            if (string.IsNullOrWhiteSpace(alternativeKey))
            {
                return BadRequest("AlternativeKey is required");
            }

            var orderId = Resolve(orderRef);
            if (orderId == null)
            {
                return (HttpStatusCode.NotFound, new { error = "unknown order " + orderRef });
            }

            // A key registered again points at the latest order.
            _orderIdsByAlternativeKey[alternativeKey] = orderId;
            _alternativeKeys.Add((orderId, alternativeKey));
            return (HttpStatusCode.OK, new { OrderId = orderId, AlternativeKey = alternativeKey });
        }

        private (HttpStatusCode, object) Close(string orderRef, string closedAtText)
        {
            var orderId = Resolve(orderRef);
            if (orderId == null)
            {
                return (HttpStatusCode.NotFound, new { error = "unknown order " + orderRef });
            }

            DateTime? closedAt = null;
            if (!string.IsNullOrWhiteSpace(closedAtText))
            {
                if (!DateTime.TryParse(closedAtText, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed))
                {
                    return BadRequest("ClosedAt is not a date: " + closedAtText);
                }

                closedAt = DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
            }

            _closeTimes.Add((orderId, closedAt));
            return (HttpStatusCode.OK, new { Closed = true, ClosedAt = closedAt });
        }

        /// <summary>
        /// The order id for an order id or alternative key, or null when unknown. Call under _sync.
        /// </summary>
        private string Resolve(string orderRef)
        {
            if (string.IsNullOrEmpty(orderRef))
            {
                return null;
            }

            if (_sections.ContainsKey(orderRef))
            {
                return _sections.Keys.First(k => string.Equals(k, orderRef, StringComparison.OrdinalIgnoreCase));
            }

            return _orderIdsByAlternativeKey.TryGetValue(orderRef, out var orderId) ? orderId : null;
        }
    }
}
