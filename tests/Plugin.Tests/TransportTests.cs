using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Plugin.App.Models.Placement;
using Plugin.App.Workers;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.InMemory;
using Servers;
using Xunit;

namespace Plugin.Tests
{
    /// <summary>
    /// Jobs 14, 13 and the utilized flag of job 9: the plug-in talks to the transport backend
    /// stand-in on 127.0.0.1 (TRANSPORT_API_SERVER), and carries on when it is down.
    /// </summary>
    public class TransportTests : IDisposable
    {
        private readonly ServeScene _scene = new ServeScene(c =>
        {
            c.CloudApiLogin = "km-login";
            c.OrganizationId = "org-1";
        });

        public TransportTests()
        {
            // The packer answers every tray-count dialog with 3 trays.
            _harness.Views.TrayCountAnswer = 3;
        }

        private PluginHarness _harness => _scene.Harness;

        private TransportBackendServer _backend => _scene.Transport;

        public void Dispose() => _scene.Dispose();

        private List<PlacementCell> WaitPlaced(DeliveryOrder order)
        {
            PluginHarness.WaitUntil(() => _scene.Cells(order)?.Count > 0, what: "placement");
            return _scene.Cells(order);
        }

        /// <summary>Places a group A order (tray dialog answered) with all dishes processed.</summary>
        private DeliveryOrder Place(Guid deliveryId)
        {
            var order = _scene.AddPickup("EVO", deliveryId, lines: 2);
            _harness.Host.SetKitchenItemsStatus(order.Id, KitchenOrderItemProcessingStatus.Processed);
            WaitPlaced(order);
            return order;
        }

        [Fact]
        public void PlacementIsSentOnceWhenAllDishesOfGroupAOrderAreProcessed()
        {
            var deliveryId = Guid.NewGuid();
            var order = _scene.AddPickup("EVO", deliveryId, lines: 2);
            var firstDish = order.Items[0].Id;

            // One dish ready: the order is placed, but the backend gets nothing yet.
            _harness.Host.SetKitchenItemsStatus(order.Id, KitchenOrderItemProcessingStatus.Processed, firstDish);
            var placed = WaitPlaced(order);
            Thread.Sleep(800);
            Assert.Empty(_backend.Placements);

            _harness.Host.SetKitchenItemsStatus(order.Id, KitchenOrderItemProcessingStatus.Processed);
            PluginHarness.WaitUntil(() => _backend.Placements.Count > 0, what: "book_number_list");
            var sent = _backend.Placements.Single();
            Assert.Equal(deliveryId.ToString(), sent.OrderId);
            Assert.Equal("km-login", sent.Login);
            Assert.Equal("org-1", sent.OrganizationId);
            Assert.Equal(placed.Select(c => (c.CabinetNum, c.Num)), sent.Cells.Select(c => (c.CabinetNum, c.Num)));

            // Later kitchen changes of the same order do not send it again.
            _harness.Host.SetKitchenItemsStatus(order.Id, KitchenOrderItemProcessingStatus.Processed, firstDish);
            Thread.Sleep(800);
            Assert.Single(_backend.Placements);
        }

        [Fact]
        public void WorkerServesGroupAOrderOnceBackendReportsItServed()
        {
            var deliveryId = Guid.NewGuid();
            var order = Place(deliveryId);
            var worker = _harness.Resolve<EfoodServedWorker>();

            worker.Elapsed();
            Assert.False(_scene.Served(order));

            _backend.MarkServed(deliveryId.ToString());
            worker.Elapsed();
            Assert.True(_scene.Served(order));
        }

        [Fact]
        public void BackendDownIsLoggedAndSyncAndWorkerCarryOn()
        {
            _backend.Stop();
            var firstId = Guid.NewGuid();
            var first = Place(firstId);
            PluginHarness.WaitUntil(() => _harness.ReadLog().Contains("TransportSync: не удалось записать данные размещения"), what: "sync failure logged");

            var worker = _harness.Resolve<EfoodServedWorker>();
            worker.Elapsed();
            Assert.False(_scene.Served(first));
            Assert.Contains("TransportApi: запрос " + _backend.BaseAddress + "/served_orders не выполнен", _harness.ReadLog());

            // Back up: a new order is sent, and the worker serves what the backend reports.
            _backend.Start();
            var secondId = Guid.NewGuid();
            Place(secondId);
            PluginHarness.WaitUntil(() => _backend.Placements.Any(p => p.OrderId == secondId.ToString()), what: "second placement");

            _backend.MarkServed(firstId.ToString());
            worker.Elapsed();
            Assert.True(_scene.Served(first));
        }
    }
}
