// Stand-in for the Clients.Orders.Livestate library: HTTP + JSON client of the livestate-order service (paths are this stand-in's own, served by stubs/Servers).
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Clients.Orders.Livestate.Interfaces;
using Clients.Orders.Livestate.Models;
using Newtonsoft.Json;

namespace Clients.Orders.Livestate
{
    /// <summary>
    /// POSTs JSON to {Server}/orders/{orderRef}/sections, /alternative-keys and /close, with the
    /// correlation id in the X-Correlation-Id header and a per-call timeout.
    /// </summary>
    public sealed class OrdersLivestateClient : IOrdersLivestateClient
    {
        /// <summary>Header carrying the correlation id.</summary>
        public const string CorrelationIdHeader = "X-Correlation-Id";

        private readonly HttpClient _httpClient;
        private readonly OrdersLivestateClientOptions _options;

        public OrdersLivestateClient(HttpClient httpClient, OrdersLivestateClientOptions options)
        {
            _httpClient = httpClient;
            _options = options;
        }

        /// <inheritdoc />
        public async Task<SetOrderSectionsResult> SetSectionsAsync(string orderRef, SetOrderSectionsModel model, string correlationId, int timeoutSeconds)
        {
            var json = await PostAsync(orderRef, "sections", model, correlationId, timeoutSeconds).ConfigureAwait(false);
            return Read<SetOrderSectionsResult>(json);
        }

        /// <inheritdoc />
        public async Task<CloseOrderResult> CloseOrderAsync(string orderRef, CloseOrderModel model, string correlationId, int timeoutSeconds)
        {
            var json = await PostAsync(orderRef, "close", model, correlationId, timeoutSeconds).ConfigureAwait(false);
            return Read<CloseOrderResult>(json);
        }

        /// <inheritdoc />
        public async Task<bool> RegisterAlternativeKeyAsync(string orderRef, string alternativeKey, string correlationId, int timeoutSeconds)
        {
            var json = await PostAsync(orderRef, "alternative-keys", new { AlternativeKey = alternativeKey }, correlationId, timeoutSeconds)
                .ConfigureAwait(false);
            return json != null;
        }

        /// <summary>
        /// The response body of a 2xx answer, or null for any failure.
        /// </summary>
        private async Task<string> PostAsync(string orderRef, string action, object body, string correlationId, int timeoutSeconds)
        {
            try
            {
                var uri = $"{_options.Server.TrimEnd('/')}/orders/{Uri.EscapeDataString(orderRef)}/{action}";
                using (var cts = timeoutSeconds > 0
                           ? new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds))
                           : new CancellationTokenSource())
                using (var request = new HttpRequestMessage(HttpMethod.Post, uri))
                {
                    request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
                    if (!string.IsNullOrEmpty(correlationId))
                    {
                        request.Headers.TryAddWithoutValidation(CorrelationIdHeader, correlationId);
                    }

                    using (var response = await _httpClient.SendAsync(request, cts.Token).ConfigureAwait(false))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            return null;
                        }

                        return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static T Read<T>(string json) where T : class
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            try
            {
                return JsonConvert.DeserializeObject<T>(json);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
