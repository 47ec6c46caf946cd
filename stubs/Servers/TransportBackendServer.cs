// Stand-in for the transport backend (km-app): keeps the placements and utilized flags it receives and answers served_orders.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace Servers
{
    /// <summary>
    /// Transport backend on 127.0.0.1. Requests (JSON POST, as sent by Plugin.App.Services.TransportApiService):
    /// /book_number_list {"login","organization_id","order_id","cells":[{"num","cabinet_num"}]};
    /// /utilized_order_numbers {"login","organization_id","order_id"};
    /// /served_orders {"login","organization_id","order_ids":[...],"sources":[...]} answers
    /// {"orders":{id:served}}. /mark_served {"order_id"} marks an order handed out (what the pickup
    /// hardware would do; only tests and tries call it). GET /state shows what is held.
    /// </summary>
    public sealed class TransportBackendServer : LoopbackHttpServer
    {
        private readonly object _sync = new object();
        private readonly List<TransportPlacement> _placements = new List<TransportPlacement>();
        private readonly List<string> _utilized = new List<string>();
        private readonly HashSet<string> _served = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <param name="port">Port to listen on; 0 picks a free one.</param>
        public TransportBackendServer(int port = 0)
            : base(port)
        {
        }

        /// <summary>Every placement received, in order (repeats included).</summary>
        public IReadOnlyList<TransportPlacement> Placements
        {
            get
            {
                lock (_sync)
                {
                    return _placements.ToList();
                }
            }
        }

        /// <summary>Order ids of every utilized flag received, in order (repeats included).</summary>
        public IReadOnlyList<string> Utilized
        {
            get
            {
                lock (_sync)
                {
                    return _utilized.ToList();
                }
            }
        }

        /// <summary>
        /// Marks the order handed out: served_orders answers true for it from now on.
        /// </summary>
        public void MarkServed(string orderId)
        {
            lock (_sync)
            {
                _served.Add(orderId);
            }
        }

        /// <inheritdoc />
        protected override (HttpStatusCode Status, object Body) Handle(string method, string[] segments, JObject body, HttpListenerRequest request)
        {
            var path = segments.Length == 1 ? segments[0] : null;
            lock (_sync)
            {
                if (method == "GET" && path == "state")
                {
                    return (HttpStatusCode.OK, new { placements = _placements, utilized = _utilized, served = _served });
                }

                if (method != "POST")
                {
                    return (HttpStatusCode.NotFound, null);
                }

                switch (path)
                {
                    case "book_number_list":
                        return BookNumberList(body);
                    case "utilized_order_numbers":
                        return Utilize(body);
                    case "served_orders":
                        return ServedOrders(body);
                    case "mark_served":
                        var orderId = body?.Value<string>("order_id");
                        if (string.IsNullOrWhiteSpace(orderId))
                        {
                            return BadRequest("order_id is required");
                        }

                        _served.Add(orderId);
                        return (HttpStatusCode.OK, new { order_id = orderId });
                    default:
                        return (HttpStatusCode.NotFound, null);
                }
            }
        }

        private (HttpStatusCode, object) BookNumberList(JObject body)
        {
            var orderId = body?.Value<string>("order_id");
            if (string.IsNullOrWhiteSpace(orderId) || !(body["cells"] is JArray cells))
            {
                return BadRequest("order_id and cells are required");
            }

            _placements.Add(new TransportPlacement
            {
                OrderId = orderId,
                Login = body.Value<string>("login"),
                OrganizationId = body.Value<string>("organization_id"),
                Cells = cells.Select(c => new TransportCell
                {
                    Num = c.Value<int>("num"),
                    CabinetNum = c.Value<int>("cabinet_num")
                }).ToList()
            });
            return (HttpStatusCode.OK, new { order_id = orderId });
        }

        private (HttpStatusCode, object) Utilize(JObject body)
        {
            var orderId = body?.Value<string>("order_id");
            if (string.IsNullOrWhiteSpace(orderId))
            {
                return BadRequest("order_id is required");
            }

            _utilized.Add(orderId);
            return (HttpStatusCode.OK, new { order_id = orderId });
        }

        private (HttpStatusCode, object) ServedOrders(JObject body)
        {
            if (!(body?["order_ids"] is JArray orderIds))
            {
                return BadRequest("order_ids is required");
            }

            var answer = new Dictionary<string, bool>();
            foreach (var orderId in orderIds.Values<string>().Where(id => id != null))
            {
                answer[orderId] = _served.Contains(orderId);
            }

            return (HttpStatusCode.OK, new { orders = answer });
        }
    }

    /// <summary>
    /// One received book_number_list request.
    /// </summary>
    public sealed class TransportPlacement
    {
        public string OrderId { get; set; }
        public string Login { get; set; }
        public string OrganizationId { get; set; }
        public IReadOnlyList<TransportCell> Cells { get; set; }
    }

    /// <summary>
    /// A cell as the backend receives it.
    /// </summary>
    public sealed class TransportCell
    {
        public int Num { get; set; }
        public int CabinetNum { get; set; }
    }
}
