/*
 * Closes pickup orders, those with OrderServiceType DeliveryByClient, through the Front API.
 * CloseSelfDeliveryOrder logs and skips null orders and orders of any other service type.
 * Qualifying orders go to the CloseAsSelfDelivery extension together with the injected operation
 * service, credentials and logger.
 */
using Plugin.App.Extensions;
using Plugin.App.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Security;
using Serilog;
using ILogger = Serilog.ILogger;

namespace Plugin.App.Services;

public class DeliveryCloseService : IDeliveryCloseService
{
    private readonly IOperationService _operationService;
    private readonly ICredentials _credentials;
    private readonly ILogger _logger;
    
    public DeliveryCloseService(IOperationService operationService, ICredentials credentials, ILogger logger)
    {
        _operationService = operationService;
        _credentials = credentials;
        _logger = logger;
    }

    public void CloseSelfDeliveryOrder(Resto.Front.Api.Data.Orders.IDeliveryOrder deliveryOrder)
    {
        if (deliveryOrder == null)
        {
            _logger.Warning("Попытка закрыть null заказ самовывоза");
            return;
        }

        var orderType = deliveryOrder.OrderType;
        // An order with no OrderType counts as not a pickup order and is left open.
        if (orderType == null || orderType.OrderServiceType != OrderServiceTypes.DeliveryByClient)
        {
            _logger.Debug("Заказ {OrderId} не является самовывозом (OrderServiceType != DeliveryByClient), пропускаем закрытие", deliveryOrder.Id);
            return;
        }

        _logger.Information("Закрытие заказа самовывоза {OrderId} (#{OrderNumber})", deliveryOrder.Id, deliveryOrder.Number);
        
        deliveryOrder.CloseAsSelfDelivery(_operationService, _credentials, _logger);
    }
}
