using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.App.Models.Placement;
using Plugin.Sdk.Services;
using Serilog;

namespace Plugin.App.Services
{
    /// <summary>
    /// Клиент транспортного backend API (km-app): JSON POST на {TRANSPORT_API_SERVER}/book_number_list,
    /// /served_orders и /utilized_order_numbers с логином и организацией из конфигурации.
    /// The base address is read from the environment on each call; a blank one sends nothing.
    /// Failures are logged and come back as false or an empty dictionary, never as exceptions.
    /// </summary>
    public class TransportApiService : ITransportApiService
    {
        private const string BaseAddressVariable = "TRANSPORT_API_SERVER";

        private readonly ILogger _logger;
        private readonly HttpClient _httpClient;
        private readonly RemoteConfigurationService<OrderPickupConfig> _configService;

        public TransportApiService(
            ILogger logger,
            HttpClient httpClient,
            RemoteConfigurationService<OrderPickupConfig> configService)
        {
            _logger = logger;
            _httpClient = httpClient;
            _configService = configService;
        }

        /// <summary>
        /// Записать расстановку заказа в backend API (book_number_list).
        /// </summary>
        public async Task<bool> WritePlacementDataAsync(string orderExternalId, List<PlacementCell> placementCells)
        {
            try
            {
                var config = _configService.Get();
                var body = new
                {
                    login = config?.CloudApiLogin,
                    organization_id = config?.OrganizationId,
                    order_id = orderExternalId,
                    cells = placementCells ?? new List<PlacementCell>()
                };

                return await PostAsync("book_number_list", body).ConfigureAwait(false) != null;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "TransportApi: ошибка записи расстановки для заказа {OrderExternalId}", orderExternalId);
                return false;
            }
        }

        /// <summary>
        /// Запросить статусы выдачи через backend API (served_orders). The answer is keyed by the
        /// requested id strings; ids the backend does not mention are left out (not served).
        /// </summary>
        public async Task<Dictionary<string, bool>> CheckServedStatusAsync(List<string> orderExternalIds, List<string> sourceKeys)
        {
            var result = new Dictionary<string, bool>();
            try
            {
                if (orderExternalIds == null || orderExternalIds.Count == 0)
                {
                    return result;
                }

                var config = _configService.Get();
                var body = new
                {
                    login = config?.CloudApiLogin,
                    organization_id = config?.OrganizationId,
                    order_ids = orderExternalIds,
                    sources = sourceKeys ?? new List<string>()
                };

                var json = await PostAsync("served_orders", body).ConfigureAwait(false);
                if (json == null)
                {
                    return result;
                }

                var reply = JsonSerializer.Deserialize<ServedOrdersReply>(json)?.Orders;
                if (reply == null)
                {
                    _logger.Warning("TransportApi: served_orders вернул ответ без списка заказов");
                    return result;
                }

                var served = new Dictionary<string, bool>(reply, StringComparer.OrdinalIgnoreCase);
                foreach (var orderExternalId in orderExternalIds.Where(id => id != null))
                {
                    if (served.TryGetValue(orderExternalId, out var isServed))
                    {
                        result[orderExternalId] = isServed;
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "TransportApi: ошибка запроса статусов выдачи для {Count} заказов", orderExternalIds?.Count ?? 0);
                return new Dictionary<string, bool>();
            }
        }

        /// <summary>
        /// Записать флаг utilized в backend API (utilized_order_numbers).
        /// </summary>
        public async Task<bool> WriteUtilizedFlagAsync(string orderExternalId)
        {
            try
            {
                var config = _configService.Get();
                var body = new
                {
                    login = config?.CloudApiLogin,
                    organization_id = config?.OrganizationId,
                    order_id = orderExternalId
                };

                return await PostAsync("utilized_order_numbers", body).ConfigureAwait(false) != null;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "TransportApi: ошибка записи флага утилизации для заказа {OrderExternalId}", orderExternalId);
                return false;
            }
        }

        /// <summary>
        /// POSTs the body as JSON to {base}/{endpoint}; returns the response text of a 2xx answer, or
        /// null (logged) when the base address is blank, the request fails or the status is not 2xx.
        /// </summary>
        private async Task<string> PostAsync(string endpoint, object body)
        {
            var baseAddress = Environment.GetEnvironmentVariable(BaseAddressVariable);
            if (string.IsNullOrWhiteSpace(baseAddress))
            {
                _logger.Warning("TransportApi: адрес не задан ({Variable}), запрос {Endpoint} не отправлен", BaseAddressVariable, endpoint);
                return null;
            }

            var url = baseAddress.Trim().TrimEnd('/') + "/" + endpoint;
            try
            {
                using (var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"))
                using (var response = await _httpClient.PostAsync(url, content).ConfigureAwait(false))
                {
                    var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        _logger.Warning("TransportApi: {Url} ответил {StatusCode}: {Response}", url, (int)response.StatusCode, text);
                        return null;
                    }

                    return text;
                }
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "TransportApi: запрос {Url} не выполнен", url);
                return null;
            }
        }

        /// <summary>
        /// Ответ served_orders: order id → выдан.
        /// </summary>
        private sealed class ServedOrdersReply
        {
            [JsonPropertyName("orders")]
            public Dictionary<string, bool> Orders { get; set; }
        }
    }
}
