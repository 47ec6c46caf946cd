// Stand-in for iikoFront's operation service: the reads of the in-memory host, plus printing, menu and messages.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Xml.Linq;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.InMemory
{
    /// <summary>
    /// The operation service of <see cref="InMemoryHost"/>. Reads return the stored snapshots;
    /// the writes are in OperationService.Writes.cs.
    /// </summary>
    internal sealed partial class OperationService : IOperationService
    {
        private readonly InMemoryHost _host;

        public OperationService(InMemoryHost host)
        {
            _host = host;
        }

        public IOrder GetOrderById(Guid orderId)
        {
            return TryGetOrderById(orderId) ?? throw new EntityNotFoundException($"Заказ {orderId} не найден");
        }

        public IOrder TryGetOrderById(Guid orderId)
        {
            lock (_host.Sync)
                return _host.Orders.TryGetValue(orderId, out var order) ? order : null;
        }

        public IDeliveryOrder TryGetDeliveryOrderById(Guid orderId) => TryGetOrderById(orderId) as IDeliveryOrder;

        public IReadOnlyList<IOrderType> GetOrderTypes()
        {
            lock (_host.Sync)
                return _host.OrderTypes.ToArray();
        }

        public IReadOnlyList<IKitchenOrder> GetKitchenOrders()
        {
            lock (_host.Sync)
                return _host.KitchenOrders.Values.ToArray<IKitchenOrder>();
        }

        public IKitchenOrder GetKitchenOrderById(Guid id)
        {
            return TryGetKitchenOrderById(id) ?? throw new EntityNotFoundException($"Кухонный заказ {id} не найден");
        }

        public IKitchenOrder TryGetKitchenOrderById(Guid id)
        {
            lock (_host.Sync)
                return _host.KitchenOrders.TryGetValue(id, out var kitchenOrder) ? kitchenOrder : null;
        }

        public IReadOnlyList<IKitchenOrderItemStatusInfo> GetAvailableKitchenStatuses(IRestaurantSection kitchen)
        {
            if (kitchen == null) throw new ArgumentNullException(nameof(kitchen));
            if (kitchen.Id != _host.Kitchen.Id) throw new EntityNotFoundException($"Отделение {kitchen.Id} не найдено");
            lock (_host.Sync)
                return _host.KitchenStatuses.Select(s => (IKitchenOrderItemStatusInfo)new KitchenStatusInfo(s)).ToArray();
        }

        public ITerminal GetHostTerminal() => _host.HostTerminal;

        public ITerminalsGroup GetHostTerminalsGroup()
        {
            lock (_host.Sync)
                return _host.HostTerminalsGroup;
        }

        public IReadOnlyList<ICookingPlaceType> GetCookingPlaceTypes()
        {
            lock (_host.Sync)
                return _host.CookingPlaceTypes.ToArray();
        }

        public ICredentials GetDefaultCredentials() => _host.DefaultCredentials;

        public IEditSession CreateEditSession() => new EditSession();

        public string TryGetOrderExternalDataByKey(IOrder order, string key)
        {
            if (order == null || key == null) return null;
            lock (_host.Sync)
                return _host.Orders.TryGetValue(order.Id, out var stored) && stored.ExternalData.TryGetValue(key, out var entry)
                    ? entry.Value
                    : null;
        }

        public string TryGetCustomData(string key)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            lock (_host.Sync)
                return _host.CustomData.TryGetValue(key, out var value) ? value : null;
        }

        public void AddOrUpdateCustomData(string key, string value)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            lock (_host.Sync)
                _host.CustomData[key] = value;
        }

        public IPrinterQueueRef TryGetReceiptChequePrinter() => _host.ReceiptChequePrinter;

        public IPrinterQueueRef TryGetBillPrinter() => _host.BillPrinter;

        public IPrinterQueueRef TryGetDocumentPrinter() => _host.DocumentPrinter;

        public IPrinterQueueRef GetReportPrinter()
        {
            return _host.ReportPrinter ?? throw new InvalidOperationException("Принтер отчётов не настроен");
        }

        /// <summary>
        /// Nothing reaches a device here: this stub stores a copy of the markup with the printer in
        /// the host's Printed list and returns true on every call, whereas iikoFront sends the
        /// document to the printer queue.
        /// </summary>
        public bool Print(IPrinterQueueRef printer, Document document)
        {
            if (printer == null) throw new ArgumentNullException(nameof(printer));
            if (document?.Markup == null) throw new ArgumentNullException(nameof(document));
            lock (_host.Sync)
                _host.Printed.Add((printer, new XElement(document.Markup)));
            return true;
        }

        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> callback)
        {
            if (caption == null) throw new ArgumentNullException(nameof(caption));
            if (callback == null) throw new ArgumentNullException(nameof(callback));
            var button = new MenuButton { Caption = caption, Callback = callback };
            lock (_host.Sync)
                _host.Buttons.Add(button);
            return Disposable.Create(() =>
            {
                lock (_host.Sync)
                    _host.Buttons.Remove(button);
            });
        }

        /// <summary>
        /// The source is ignored and nothing is shown to anyone: this stub only appends the message
        /// to the host's Errors list, whereas iikoFront displays the error to the user at the
        /// terminal.
        /// </summary>
        public void AddErrorMessage(string message, string source)
        {
            lock (_host.Sync)
                _host.Errors.Add(message);
        }

        /// <summary>
        /// The timeout is ignored and nothing is shown: this stub only appends the message to the
        /// host's Warnings list, whereas iikoFront displays the warning to the user for about that
        /// long.
        /// </summary>
        public void AddWarningMessage(string message, TimeSpan timeout)
        {
            lock (_host.Sync)
                _host.Warnings.Add(message);
        }
    }
}
