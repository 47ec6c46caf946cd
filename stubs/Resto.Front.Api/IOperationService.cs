// Stand-in for the iikoFront plug-in API: the operations the plug-in calls on the host.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    /// <summary>
    /// Reads and writes on the host's orders, kitchen orders, printers and plug-ins menu.
    /// Reads return immutable snapshots.
    /// </summary>
    public interface IOperationService
    {
        /// <summary>The current order; an unknown id throws EntityNotFoundException.</summary>
        IOrder GetOrderById(Guid orderId);

        /// <summary>The current order, or null.</summary>
        IOrder TryGetOrderById(Guid orderId);

        /// <summary>The current delivery order, or null when unknown or not a delivery order.</summary>
        IDeliveryOrder TryGetDeliveryOrderById(Guid orderId);

        /// <summary>All order types.</summary>
        IReadOnlyList<IOrderType> GetOrderTypes();

        /// <summary>All kitchen orders.</summary>
        IReadOnlyList<IKitchenOrder> GetKitchenOrders();

        /// <summary>The current kitchen order; an unknown id throws EntityNotFoundException.</summary>
        IKitchenOrder GetKitchenOrderById(Guid id);

        /// <summary>The current kitchen order, or null.</summary>
        IKitchenOrder TryGetKitchenOrderById(Guid id);

        /// <summary>The statuses the kitchen section offers.</summary>
        IReadOnlyList<IKitchenOrderItemStatusInfo> GetAvailableKitchenStatuses(IRestaurantSection kitchen);

        /// <summary>The terminal the host runs on.</summary>
        ITerminal GetHostTerminal();

        /// <summary>The terminals group of the host terminal.</summary>
        ITerminalsGroup GetHostTerminalsGroup();

        /// <summary>All cooking place types.</summary>
        IReadOnlyList<ICookingPlaceType> GetCookingPlaceTypes();

        /// <summary>The credentials the plug-in works under.</summary>
        ICredentials GetDefaultCredentials();

        /// <summary>A new, empty edit session.</summary>
        IEditSession CreateEditSession();

        /// <summary>Applies the changes of the session in one step.</summary>
        void SubmitChanges(IEditSession editSession, ICredentials credentials);

        /// <summary>Pays and closes the order.</summary>
        void PayOrder(IOrder order, bool isPaymentLocal, ICredentials credentials, object paymentData);

        /// <summary>Replaces the comment of a non-delivery order.</summary>
        void ChangeOrderComment(string comment, IOrder order, ICredentials credentials);

        /// <summary>Replaces the comment of a delivery order.</summary>
        void ChangeDeliveryComment(string comment, IDeliveryOrder order, ICredentials credentials);

        /// <summary>Sets the status of kitchen order items; false when not applied.</summary>
        bool ChangeKitchenOrderItemsProcessingStatus(
            IKitchenOrder kitchenOrder,
            IReadOnlyList<IKitchenOrderCookingItem> items,
            IReadOnlyList<IKitchenOrderModifierItem> modifiers,
            KitchenOrderItemProcessingStatus status);

        /// <summary>Stores a key/value on the kitchen order.</summary>
        void AddOrUpdateKitchenOrderExternalData(IKitchenOrder kitchenOrder, string key, string value, bool isPublic);

        /// <summary>The order's external data under the key, or null when absent.</summary>
        string TryGetOrderExternalDataByKey(IOrder order, string key);

        /// <summary>Stores a key/value on the order.</summary>
        void AddOrUpdateOrderExternalData(IOrder order, string key, string value, bool isPublic);

        /// <summary>Terminal-wide custom data under the key, or null when absent.</summary>
        string TryGetCustomData(string key);

        /// <summary>Stores terminal-wide custom data.</summary>
        void AddOrUpdateCustomData(string key, string value);

        /// <summary>The receipt cheque printer, or null.</summary>
        IPrinterQueueRef TryGetReceiptChequePrinter();

        /// <summary>The bill printer, or null.</summary>
        IPrinterQueueRef TryGetBillPrinter();

        /// <summary>The document printer, or null.</summary>
        IPrinterQueueRef TryGetDocumentPrinter();

        /// <summary>The report printer; throws when there is none.</summary>
        IPrinterQueueRef GetReportPrinter();

        /// <summary>Prints the document markup on the printer.</summary>
        bool Print(IPrinterQueueRef printer, Document document);

        /// <summary>Adds a plug-ins menu button; disposing the result removes it.</summary>
        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> callback);

        /// <summary>Shows an error message from the given source.</summary>
        void AddErrorMessage(string message, string source);

        /// <summary>Shows a warning message for the given time.</summary>
        void AddWarningMessage(string message, TimeSpan timeout);
    }
}
