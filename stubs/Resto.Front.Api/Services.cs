// Stand-in for the iikoFront plug-in API: notification and integration services, the receipt printer handle.
using System;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api
{
    /// <summary>
    /// Hot change streams of the host, raised on the writer's thread.
    /// </summary>
    public interface INotificationService
    {
        /// <summary>An order was created or changed.</summary>
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }

        /// <summary>A kitchen order was created or changed.</summary>
        IObservable<EntityChangedEventArgs<IKitchenOrder>> KitchenOrderChanged { get; }
    }

    /// <summary>
    /// Integration data of the host.
    /// </summary>
    public interface IPluginIntegrationService
    {
        /// <summary>The folder that holds the plug-ins and their configuration folders.</summary>
        string GetPluginsRootPath();

        /// <summary>The host's logs folder.</summary>
        string GetLogsFolderPath();
    }

    /// <summary>
    /// The receipt printer handed to a plug-ins menu callback.
    /// </summary>
    public interface IReceiptPrinter
    {
    }
}
