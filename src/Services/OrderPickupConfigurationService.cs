/*
 * Supplies the terminal's order-pickup settings through the remote configuration base class, which
 * receives the terminal service, terminal info, cache and logger, plus a config file name and a
 * default config. The default accepts four named order sources, processes hall orders, skips
 * orders without a source, and sets 3 boxes of 12 cells with a 4-second tray selection close
 * delay. The release type decides whether the cloud login and organization ID get fixed values.
 */
using System.Collections.Generic;
using LazyCache;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Models;
using Plugin.Sdk.Services;
using Serilog;
using TerminalService.Sdk.Interfaces;

namespace Plugin.App.Services
{
    /// <summary>
    /// Сервис управления конфигурацией PickupControl на стороне терминала.
    /// </summary>
    public sealed class OrderPickupConfigurationService : RemoteConfigurationService<OrderPickupConfig>
    {
        /// <summary>
        /// Read only while building the default config, to pick the environment branch.
        /// </summary>
        private readonly IGeneralConstantsService _constantsService;
        
        public OrderPickupConfigurationService(
            ITerminalService terminalService,
            GeneralTerminalInfo generalTerminal,
            IGeneralConstantsService constantsService,
            IAppCache appCache,
            ILogger logger)
            : base(terminalService, generalTerminal, appCache, logger)
        {
            _constantsService = constantsService;
        }

        /// <inheritdoc />
        protected override string ConfigFileName => "order_pickup_config.json";

        /// <inheritdoc />
        protected override OrderPickupConfig GetDefaultConfig()
        {
            // конфиг по умолчанию в зависимости от окружения
            var c = new OrderPickupConfig()
            {
                ProcessingSources = new List<string> {"EVO", "EVO web", "EVO iOS", "EVO Android"},
                ProcessOrdersWithoutSource = false,
                ProcessHallOrders = true,
                BoxCount = 3,
                CellCountPerBox = 12,
                TraySelectionCloseDelaySeconds = 4
            };
            
            // распределение по тестовым и продовым окружениям
            if (_constantsService.ReleaseType == "dev")
            {
                // The null-coalescing keeps any value already on the object and fills only a null
                // login or organization ID.
                c.CloudApiLogin = c.CloudApiLogin ?? "<CLOUD_API_LOGIN>";
                c.OrganizationId = c.OrganizationId ?? "<ORGANIZATION_ID>";
            }
            else
            {
                c.CloudApiLogin = c.CloudApiLogin ?? null;
                c.OrganizationId = c.OrganizationId ?? null;
            }

            return c;
        }
    }
}
