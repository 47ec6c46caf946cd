using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Models.Placement;
using Plugin.App.Workers;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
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
        private readonly string _oldTransport = Environment.GetEnvironmentVariable("TRANSPORT_API_SERVER");
        private readonly TransportBackendServer _backend = new TransportBackendServer();
        private readonly PluginHarness _harness;
        private readonly ICookingPlaceType _kitchen;
        private readonly IOrderType _pickup;

        public TransportTests()
        {
            _backend.Start();
            Environment.SetEnvironmentVariable("TRANSPORT_API_SERVER", _backend.BaseAddress);
            _harness = new PluginHarness();
            _kitchen = _harness.Host.AddCookingPlaceType("Горячий цех");
            _pickup = _harness.Host.AddOrderType("Самовывоз", OrderServiceTypes.DeliveryByClient);
            _harness.Configure(c =>
            {
                c.AcceptedCookingPlaceIds.Add(_kitchen.Id);
                c.CloudApiLogin = "km-login";
                c.OrganizationId = "org-1";
            });
        }

        public void Dispose()
        {
            _harness.Dispose();
            _backend.Dispose();
            Environment.SetEnvironmentVariable("TRANSPORT_API_SERVER", _oldTransport);
        }

        private DeliveryOrder AddEvoOrder(Guid deliveryId) =>
            _harness.Host.AddDeliveryOrder(_pickup, "EVO", deliveryId, new OrderLine("Суп", _kitchen), new OrderLine("Плов", _kitchen));

        private PlacementContract WaitPlaced(Guid orderId)
        {
            var placement = _harness.Resolve<IPlacementExternalDataService>();
            PlacementContract placed = null;
            PluginHarness.WaitUntil(() => (placed = placement.ReadPlacementData(_harness.Host.Operations.GetOrderById(orderId)))?.Cells?.Count > 0,
                what: "placement");
            return placed;
        }

        /// <summary>Places a group A order (tray dialog answered) with all dishes processed.</summary>
        private (DeliveryOrder Order, PlacementContract Placement) Place(Guid deliveryId)
        {
            var order = AddEvoOrder(deliveryId);
            _harness.Host.SetKitchenItemsStatus(order.Id, KitchenOrderItemProcessingStatus.Processed);
            return (order, WaitPlaced(order.Id));
        }

        private bool AllServed(Guid orderId) =>
            _harness.Host.GetKitchenOrderOf(orderId).Items.All(i => i.ProcessingStatus == KitchenOrderItemProcessingStatus.Served);

        [Fact]
        public void PlacementIsSentOnceWhenAllDishesOfGroupAOrderAreProcessed()
        {
            var deliveryId = Guid.NewGuid();
            var order = AddEvoOrder(deliveryId);
            var firstDish = order.Items[0].Id;

            // One dish ready: the order is placed, but the backend gets nothing yet.
            _harness.Host.SetKitchenItemsStatus(order.Id, KitchenOrderItemProcessingStatus.Processed, firstDish);
            var placed = WaitPlaced(order.Id);
            Thread.Sleep(800);
            Assert.Empty(_backend.Placements);

            _harness.Host.SetKitchenItemsStatus(order.Id, KitchenOrderItemProcessingStatus.Processed);
            PluginHarness.WaitUntil(() => _backend.Placements.Count > 0, what: "book_number_list");
            var sent = _backend.Placements.Single();
            Assert.Equal(deliveryId.ToString(), sent.OrderId);
            Assert.Equal("km-login", sent.Login);
            Assert.Equal("org-1", sent.OrganizationId);
            Assert.Equal(placed.Cells.Select(c => (c.CabinetNum, c.Num)), sent.Cells.Select(c => (c.CabinetNum, c.Num)));

            // Later kitchen changes of the same order do not send it again.
            _harness.Host.SetKitchenItemsStatus(order.Id, KitchenOrderItemProcessingStatus.Processed, firstDish);
            Thread.Sleep(800);
            Assert.Single(_backend.Placements);
        }

        [Fact]
        public void WorkerServesGroupAOrderOnceBackendReportsItServed()
        {
            var deliveryId = Guid.NewGuid();
            var (order, _) = Place(deliveryId);
            var worker = _harness.Resolve<EfoodServedWorker>();

            worker.Elapsed();
            Assert.False(AllServed(order.Id));

            _backend.MarkServed(deliveryId.ToString());
            worker.Elapsed();
            Assert.True(AllServed(order.Id));
        }

        [Fact]
        public void BackendDownIsLoggedAndSyncAndWorkerCarryOn()
        {
            _backend.Stop();
            var firstId = Guid.NewGuid();
            var (first, _) = Place(firstId);
            PluginHarness.WaitUntil(() => _harness.ReadLog().Contains("TransportSync: не удалось записать данные размещения"), what: "sync failure logged");

            var worker = _harness.Resolve<EfoodServedWorker>();
            worker.Elapsed();
            Assert.False(AllServed(first.Id));
            Assert.Contains("TransportApi: запрос " + _backend.BaseAddress + "/served_orders не выполнен", _harness.ReadLog());

            // Back up: a new order is sent, and the worker serves what the backend reports.
            _backend.Start();
            var secondId = Guid.NewGuid();
            Place(secondId);
            PluginHarness.WaitUntil(() => _backend.Placements.Any(p => p.OrderId == secondId.ToString()), what: "second placement");

            _backend.MarkServed(firstId.ToString());
            worker.Elapsed();
            Assert.True(AllServed(first.Id));
        }
    }
}
