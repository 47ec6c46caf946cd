using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.App.Models.Placement;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.InMemory;
using Servers;

namespace Plugin.Tests
{
    /// <summary>
    /// The plug-in on the in-memory host with the transport stand-in on 127.0.0.1, a self-pickup order type
    /// and a kitchen the configuration accepts; places orders as the kitchen and the packer would.
    /// </summary>
    internal sealed class ServeScene : IDisposable
    {
        private const string TransportVariable = "TRANSPORT_API_SERVER";
        private readonly string _oldTransport = Environment.GetEnvironmentVariable(TransportVariable);

        public ServeScene(Action<OrderPickupConfig> configure = null)
        {
            Transport.Start();
            Environment.SetEnvironmentVariable(TransportVariable, Transport.BaseAddress);
            Harness = new PluginHarness();
            Kitchen = Host.AddCookingPlaceType("Горячий цех");
            Pickup = Host.AddOrderType("Самовывоз", OrderServiceTypes.DeliveryByClient);
            Harness.Views.TrayCountAnswer = null;
            Harness.Configure(c =>
            {
                c.AcceptedCookingPlaceIds.Add(Kitchen.Id);
                configure?.Invoke(c);
            });
        }

        public PluginHarness Harness { get; }

        public InMemoryHost Host => Harness.Host;

        public TransportBackendServer Transport { get; } = new TransportBackendServer();

        public ICookingPlaceType Kitchen { get; }

        public IOrderType Pickup { get; }

        public DeliveryOrder AddPickup(string origin, Guid? deliveryId = null, int lines = 1) =>
            Host.AddDeliveryOrder(Pickup, origin, deliveryId,
                Enumerable.Range(1, lines).Select(i => new OrderLine("Суп " + i, Kitchen)).ToArray());

        public T Read<T>(T order) where T : Order => (T)Host.Operations.GetOrderById(order.Id);

        public List<PlacementCell> Cells(Order order) =>
            Harness.Resolve<IPlacementExternalDataService>().ReadPlacementData(Read(order))?.Cells;

        public bool Served(Order order) =>
            Host.GetKitchenOrderOf(order.Id).Items.All(i => i.ProcessingStatus == KitchenOrderItemProcessingStatus.Served);

        /// <summary>
        /// The kitchen marks the order processed at <paramref name="processedAt"/> (now if null);
        /// the packer answers the tray-count dialog with 3 trays after <paramref name="beforeAnswer"/>.
        /// </summary>
        public object[] Process(Order order, DateTime? processedAt = null, Action beforeAnswer = null)
        {
            Host.Clock = () => processedAt ?? DateTime.Now;
            Host.SetKitchenItemsStatus(order.Id, KitchenOrderItemProcessingStatus.Processed);
            Host.Clock = () => DateTime.Now;
            object[] dialog = null;
            PluginHarness.WaitUntil(() => (dialog = Harness.Views.CallsOf(nameof(IViewService.ShowTrayCountSelectionDialog))
                .FirstOrDefault(a => (Guid)a[0] == order.Id)) != null, what: "tray-count dialog");
            beforeAnswer?.Invoke();
            Harness.Views.RunOnUi(() => ((Action<int>)dialog[2])(3));
            return dialog;
        }

        /// <summary>As <see cref="Process"/>, then waits until the order's cells are written.</summary>
        public void Place(Order order, DateTime? processedAt = null, Action beforeAnswer = null)
        {
            Process(order, processedAt, beforeAnswer);
            PluginHarness.WaitUntil(() => Cells(order) != null, what: "placement of №" + order.Number);
        }

        /// <summary>
        /// A kitchen order whose items carry no completion time. The stand-in kitchen always stamps
        /// one, so the test clears it on the stored items.
        /// </summary>
        public void ClearCompletionTimes(Order order)
        {
            foreach (var item in Host.GetKitchenOrderOf(order.Id).Items)
                item.GetType().GetProperty(nameof(IKitchenOrderCookingItem.ProcessingCompleteTime)).SetValue(item, null);
        }

        public void Dispose()
        {
            Harness.Dispose();
            Environment.SetEnvironmentVariable(TransportVariable, _oldTransport);
            Transport.Dispose();
        }
    }
}
