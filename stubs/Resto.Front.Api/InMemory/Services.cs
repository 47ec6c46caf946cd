// Stand-in for iikoFront's notification and integration services, and the objects a plug-ins menu callback gets.
using System;
using System.Reactive.Subjects;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.InMemory
{
    /// <summary>
    /// Hot streams raised synchronously on the writer's thread; deliveries are serialized so that
    /// subscribers see one event at a time.
    /// </summary>
    internal sealed class NotificationService : INotificationService
    {
        private readonly object _gate = new object();
        private readonly Subject<EntityChangedEventArgs<IOrder>> _orderChanged = new Subject<EntityChangedEventArgs<IOrder>>();
        private readonly Subject<EntityChangedEventArgs<IKitchenOrder>> _kitchenOrderChanged = new Subject<EntityChangedEventArgs<IKitchenOrder>>();

        public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => _orderChanged;

        public IObservable<EntityChangedEventArgs<IKitchenOrder>> KitchenOrderChanged => _kitchenOrderChanged;

        public void RaiseOrderChanged(IOrder order)
        {
            lock (_gate)
                _orderChanged.OnNext(new EntityChangedEventArgs<IOrder>(order));
        }

        public void RaiseKitchenOrderChanged(IKitchenOrder kitchenOrder)
        {
            lock (_gate)
                _kitchenOrderChanged.OnNext(new EntityChangedEventArgs<IKitchenOrder>(kitchenOrder));
        }
    }

    internal sealed class IntegrationService : IPluginIntegrationService
    {
        private readonly string _pluginsRootPath;
        private readonly string _logsFolderPath;

        public IntegrationService(string pluginsRootPath, string logsFolderPath)
        {
            _pluginsRootPath = pluginsRootPath;
            _logsFolderPath = logsFolderPath;
        }

        public string GetPluginsRootPath() => _pluginsRootPath;

        public string GetLogsFolderPath() => _logsFolderPath;
    }

    internal sealed class ViewManager : IViewManager
    {
        public ViewManager(bool isCurrentUserAdministrator) => IsCurrentUserAdministrator = isCurrentUserAdministrator;

        public bool IsCurrentUserAdministrator { get; }
    }

    internal sealed class ReceiptPrinter : IReceiptPrinter
    {
    }

    internal sealed class MenuButton
    {
        public string Caption { get; set; }
        public Action<(IViewManager vm, IReceiptPrinter printer)> Callback { get; set; }
    }
}
