// Stand-in for iikoFront itself: an in-memory host that holds the state behind the plug-in API.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Security;

namespace Resto.Front.Api.InMemory
{
    /// <summary>
    /// The in-memory host. The constructor fills <see cref="PluginContext"/>; <see cref="Dispose"/>
    /// clears it. The plug-in works through <see cref="Operations"/> and <see cref="Notifications"/>;
    /// tests also act as the cashier, the kitchen and the host through the members below.
    /// </summary>
    public sealed partial class InMemoryHost : IDisposable
    {
        internal readonly object Sync = new object();
        internal readonly Dictionary<Guid, Order> Orders = new Dictionary<Guid, Order>();
        internal readonly Dictionary<Guid, KitchenOrder> KitchenOrders = new Dictionary<Guid, KitchenOrder>();
        internal readonly List<IOrderType> OrderTypes = new List<IOrderType>();
        internal readonly List<ICookingPlaceType> CookingPlaceTypes = new List<ICookingPlaceType>();
        internal readonly Dictionary<string, string> CustomData = new Dictionary<string, string>();
        internal readonly HashSet<Guid> LockedOrders = new HashSet<Guid>();
        internal readonly List<MenuButton> Buttons = new List<MenuButton>();
        internal readonly List<string> Warnings = new List<string>();
        internal readonly List<string> Errors = new List<string>();
        internal readonly List<(IPrinterQueueRef Printer, XElement Markup)> Printed = new List<(IPrinterQueueRef, XElement)>();
        internal readonly Terminal HostTerminal = new Terminal { Id = Guid.NewGuid(), Name = "Терминал 1" };
        internal readonly RestaurantSection Kitchen;
        internal TerminalsGroup HostTerminalsGroup;
        internal KitchenOrderItemProcessingStatus[] KitchenStatuses;
        internal readonly NotificationService NotificationHub = new NotificationService();

        private readonly OperationService _operations;
        private readonly IntegrationService _integration;
        private readonly List<IFrontPlugin> _plugins = new List<IFrontPlugin>();

        /// <summary>
        /// Creates the host with one terminal (the main terminal of its group), one kitchen section
        /// offering every status, a receipt cheque printer and a report printer, and fills
        /// <see cref="PluginContext"/>.
        /// </summary>
        public InMemoryHost(string pluginsRootPath, string logsFolderPath)
        {
            HostTerminalsGroup = new TerminalsGroup { Id = Guid.NewGuid(), Name = "Группа терминалов", MainTerminal = HostTerminal };
            Kitchen = new RestaurantSection { Id = Guid.NewGuid(), Name = "Кухня", TerminalsGroup = HostTerminalsGroup };
            KitchenStatuses = Enum.GetValues(typeof(KitchenOrderItemProcessingStatus))
                .Cast<KitchenOrderItemProcessingStatus>().Distinct().OrderBy(s => s).ToArray();
            _operations = new OperationService(this);
            _integration = new IntegrationService(pluginsRootPath, logsFolderPath);

            PluginContext.Operations = _operations;
            PluginContext.Notifications = NotificationHub;
            PluginContext.Integration = _integration;
        }

        /// <summary>The operation service the plug-in gets.</summary>
        public IOperationService Operations => _operations;

        /// <summary>The notification service the plug-in gets.</summary>
        public INotificationService Notifications => NotificationHub;

        /// <summary>The integration service the plug-in gets.</summary>
        public IPluginIntegrationService Integration => _integration;

        /// <summary>The credentials <see cref="IOperationService.GetDefaultCredentials"/> returns.</summary>
        public ICredentials DefaultCredentials { get; } = new Credentials { UserName = "Кассир" };

        /// <summary>The host's clock (kitchen times, close time); DateTime.Now by default.</summary>
        public Func<DateTime> Clock { get; set; } = () => DateTime.Now;

        /// <summary>The receipt cheque printer; null for none.</summary>
        public Printer ReceiptChequePrinter { get; set; } = new Printer("Чековый принтер");

        /// <summary>The bill printer; null for none.</summary>
        public Printer BillPrinter { get; set; }

        /// <summary>The document printer; null for none.</summary>
        public Printer DocumentPrinter { get; set; }

        /// <summary>The report printer; null for none (then GetReportPrinter throws).</summary>
        public Printer ReportPrinter { get; set; } = new Printer("Принтер отчётов");

        /// <summary>Captions of the plug-ins menu buttons, in the order they were added.</summary>
        public IReadOnlyList<string> PluginsMenuButtons
        {
            get { lock (Sync) return Buttons.Select(b => b.Caption).ToArray(); }
        }

        /// <summary>Messages passed to AddWarningMessage.</summary>
        public IReadOnlyList<string> WarningMessages
        {
            get { lock (Sync) return Warnings.ToArray(); }
        }

        /// <summary>Messages passed to AddErrorMessage.</summary>
        public IReadOnlyList<string> ErrorMessages
        {
            get { lock (Sync) return Errors.ToArray(); }
        }

        /// <summary>Markup of every document printed on the printer, oldest first.</summary>
        public IReadOnlyList<XElement> GetPrinted(IPrinterQueueRef printer)
        {
            lock (Sync)
                return Printed.Where(p => p.Printer == printer).Select(p => p.Markup).ToArray();
        }

        /// <summary>
        /// A user presses the plug-ins menu button with this caption: its callback runs on the
        /// calling thread with a view manager telling whether the user is an administrator.
        /// </summary>
        public void PressPluginsMenuButton(string caption, bool asAdministrator)
        {
            MenuButton button;
            lock (Sync)
                button = Buttons.FirstOrDefault(b => b.Caption == caption);
            if (button == null)
                throw new InvalidOperationException($"В меню плагинов нет кнопки «{caption}»");
            button.Callback((new ViewManager(asAdministrator), new ReceiptPrinter()));
        }

        /// <summary>Makes the host terminal the main terminal of its group, or another terminal the main one.</summary>
        public void SetHostTerminalMain(bool isMain)
        {
            lock (Sync)
            {
                ITerminal main = isMain ? HostTerminal : new Terminal { Id = Guid.NewGuid(), Name = "Терминал 2" };
                HostTerminalsGroup = new TerminalsGroup { Id = HostTerminalsGroup.Id, Name = HostTerminalsGroup.Name, MainTerminal = main };
            }
        }

        /// <summary>Sets the statuses the kitchen section offers (all of them by default).</summary>
        public void SetAvailableKitchenStatuses(params KitchenOrderItemProcessingStatus[] statuses)
        {
            lock (Sync)
                KitchenStatuses = statuses.ToArray();
        }

        internal DateTime Now() => Clock();

        /// <summary>Disposes a plug-in the host created, and clears <see cref="PluginContext"/>.</summary>
        public void Dispose()
        {
            foreach (var plugin in _plugins)
                plugin.Dispose();
            _plugins.Clear();

            if (PluginContext.Operations == _operations)
            {
                PluginContext.Operations = null;
                PluginContext.Notifications = null;
                PluginContext.Integration = null;
            }
        }
    }
}
