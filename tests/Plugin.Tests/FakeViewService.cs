/*
 * Stands in for the plug-in's view service in tests: every dialog method only records its name and
 * arguments, and no callback is ever called except the tray-count one. Tests read the record
 * through Calls or CallsOf and call the recorded callbacks themselves, usually through RunOnUi.
 * The tray-count dialog answers on its own by queuing the callback on UiDispatcher. UiDispatcher
 * must be set before RunOnUi or the tray-count dialog is used, since both call BeginInvoke on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Models.Configs;
using Plugin.App.Models.Placement;

namespace Plugin.Tests
{
    /// <summary>
    /// Stands in for the WPF dialogs: records each call with its arguments and, for the tray-count
    /// dialog, answers as the packer would, later, on the UI thread.
    /// </summary>
    public sealed class FakeViewService : IViewService
    {
        /// <summary>
        /// Record and Calls both lock this list, because dialog methods and test reads can run on
        /// different threads.
        /// </summary>
        private readonly List<(string Method, object[] Args)> _calls = new List<(string, object[])>();

        public Dispatcher UiDispatcher { get; set; }

        /// <summary>Trays the packer picks in the tray-count dialog; null leaves it unanswered.</summary>
        public int? TrayCountAnswer { get; set; } = 3;

        public IReadOnlyList<(string Method, object[] Args)> Calls
        {
            // Returns a copy, so callers can enumerate it while new calls are being recorded.
            get { lock (_calls) return _calls.ToList(); }
        }

        /// <summary>
        /// Matches the method name exactly and returns each call's arguments in parameter order.
        /// </summary>
        public IReadOnlyList<object[]> CallsOf(string method) => Calls.Where(c => c.Method == method).Select(c => c.Args).ToList();

        /// <summary>Runs the action on the UI thread, as a dialog's button does.</summary>
        public void RunOnUi(Action action) => UiDispatcher.BeginInvoke(DispatcherPriority.Normal, action);

        private void Record(string method, params object[] args)
        {
            lock (_calls) _calls.Add((method, args));
        }

        public void ShowConfigurationDialog(OrderPickupConfig config, Action<OrderPickupConfig> onConfigSaved) =>
            Record(nameof(ShowConfigurationDialog), config, onConfigSaved);

        public void ShowTrayCountSelectionDialog(Guid orderId, string orderNumber, Action<int> onTrayCountSelected,
            IObservable<ValueTuple<Guid, List<PlacementCell>>> baseOrderChangedFromOutside)
        {
            Record(nameof(ShowTrayCountSelectionDialog), orderId, orderNumber, onTrayCountSelected, baseOrderChangedFromOutside);
            // A null TrayCountAnswer records the call but never answers it; the default of 3
            // answers with 3 trays.
            if (TrayCountAnswer is int trays)
            {
                // The answer is queued rather than called directly, so it arrives on the UI thread
                // after this method has returned.
                RunOnUi(() => onTrayCountSelected(trays));
            }
        }

        public void ShowPlacementHint(string orderNumber, List<PlacementCell> placementCells) =>
            Record(nameof(ShowPlacementHint), orderNumber, placementCells);

        /// <summary>
        /// The removal and issue callbacks are only recorded; a test has to call them itself to
        /// simulate the packer.
        /// </summary>
        public void ShowOverdueOrdersDialog(List<OverdueOrderInfo> overdueOrders, Action<Guid> onOrderRemoved, Action<Guid> onOrderIssued) =>
            Record(nameof(ShowOverdueOrdersDialog), overdueOrders, onOrderRemoved, onOrderIssued);

        public void ShowPlacementRetryDialog(string orderNumber, int trayCount, BoxType priorityBoxType, List<OverdueOrderInfo> activeOrders,
            Action onRetry, Action onCancel, Action<Guid> onOrderRemoved, Action<Guid> onOrderIssued) =>
            Record(nameof(ShowPlacementRetryDialog), orderNumber, trayCount, priorityBoxType, activeOrders, onRetry, onCancel, onOrderRemoved, onOrderIssued);

        public void ShowCellsOverviewDialog() => Record(nameof(ShowCellsOverviewDialog));

        public void ShowOrderTypeIgnoreConfigurationDialog(OrderPickupConfig config, Action<OrderPickupConfig> onConfigSaved) =>
            Record(nameof(ShowOrderTypeIgnoreConfigurationDialog), config, onConfigSaved);

        public void ShowCookingPlaceTypeConfigurationDialog(OrderPickupConfig config, Action<OrderPickupConfig> onConfigSaved) =>
            Record(nameof(ShowCookingPlaceTypeConfigurationDialog), config, onConfigSaved);

        public void ShowBusinessLunchBoxConfigurationDialog(OrderPickupConfig config, Action<OrderPickupConfig> onConfigSaved) =>
            Record(nameof(ShowBusinessLunchBoxConfigurationDialog), config, onConfigSaved);
    }
}
