/*
 * Checks the occupied-cell cache behind IFreeCellsService in two ways: the cache is filled at
 * plug-in start from orders placed earlier, and an order's cells stay occupied until every one of
 * its kitchen items is served. Placements are written through PickupHost.Place, and cell lists are
 * compared sorted.
 */
using System.Collections.Generic;
using System.Threading;
using Plugin.App.Interfaces;
using Resto.Front.Api.InMemory;
using Xunit;
using static Resto.Front.Api.Data.Kitchen.KitchenOrderItemProcessingStatus;

namespace Plugin.Tests
{
    /// <summary>Job 16: the cell-occupancy cache behind IFreeCellsService.</summary>
    public class OccupancyTests
    {
        [Fact]
        public void WarmUpAtStartFindsOrdersPlacedBeforeIt()
        {
            DeliveryOrder holding = null;
            using (var p = new PickupHost(h =>
                   {
                       // Only this order should count: the second order is already served and the
                       // third is flagged as a delivery problem, and neither appears in the cache.
                       holding = h.AddPickupOrder();
                       h.Place(holding.Id, (1, 3), (1, 4));
                       var served = h.AddPickupOrder();
                       h.Place(served.Id, (2, 1));
                       h.Host.SetKitchenItemsStatus(served.Id, Served);
                       var problem = h.AddPickupOrder();
                       h.Place(problem.Id, (3, 1));
                       var session = h.Host.Operations.CreateEditSession();
                       session.ChangeDeliveryProblemStatus(true, (DeliveryOrder)h.Host.Operations.GetOrderById(problem.Id));
                       h.Host.Operations.SubmitChanges(session, h.Host.DefaultCredentials);
                   }))
            {
                var cells = p.Harness.Resolve<IFreeCellsService>();

                // With the plug-in stopped, a cache filled only on first use would see the serve below.
                p.Harness.Plugin.Dispose();
                // Once the plug-in is stopped, serving this order cannot reach the cache, so its
                // cells still showing proves they were loaded at start.
                p.Host.SetKitchenItemsStatus(holding.Id, Served);

                Assert.Equal(new List<(int, int)> { (1, 3), (1, 4) }, PickupHost.Cells(cells.GetCachedOccupiedCells()));
                // The default layout has 36 cells (see the second test), so 2 occupied cells leave
                // 34 free.
                Assert.Equal(34, cells.CalculateFreeCells().Count);
            }
        }

        [Fact]
        public void PlacedOrderHoldsItsCellsUntilAllItsKitchenItemsAreServed()
        {
            using (var p = new PickupHost())
            {
                var cells = p.Harness.Resolve<IFreeCellsService>();
                var order = p.AddPickupOrder(new OrderLine("Суп", p.Kitchen), new OrderLine("Хлеб", p.Kitchen));
                p.Place(order.Id, (2, 7), (2, 8));
                PluginHarness.WaitUntil(() => cells.GetCachedOccupiedCells().Count == 2, what: "cells taken");
                Assert.Equal(34, cells.CalculateFreeCells().Count);

                p.Host.SetKitchenItemsStatus(order.Id, Served, order.Items[0].Id);
                // This is a fixed pause because the expected result is no change: serving one item
                // out of two must not release the cells.
                Thread.Sleep(500);
                Assert.Equal(2, cells.GetCachedOccupiedCells().Count);

                p.Host.SetKitchenItemsStatus(order.Id, Served, order.Items[1].Id);
                PluginHarness.WaitUntil(() => cells.GetCachedOccupiedCells().Count == 0, what: "cells freed");
                // With both items served, all 36 cells are free again.
                Assert.Equal(36, cells.CalculateFreeCells().Count);
            }
        }
    }
}
