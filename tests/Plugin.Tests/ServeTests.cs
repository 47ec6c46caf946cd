/*
 * Drives the plug-in's serving paths end to end through ServeScene. Orders are added to the
 * in-memory host and placed through the kitchen status change and the tray-count dialog. A
 * worker's Elapsed or the handler's overdue check is then called directly, and the effect is read
 * back from the host, the fake dialogs or the transport server. Callbacks captured from dialog
 * calls are invoked on the UI through Press, as a button press would be. Asynchronous reactions
 * are polled with WaitUntil; checks made right after Elapsed are not.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plugin.App.Comparers;
using Plugin.App.Handlers;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Workers;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.InMemory;
using Xunit;

namespace Plugin.Tests
{
    /// <summary>Jobs 9-12 and 15: serving, removing, overdue orders, auto-serve and closing served pickup orders.</summary>
    public class ServeTests
    {
        /// <summary>
        /// Casts a callback captured from a dialog call to Action&lt;Guid&gt; and invokes it with
        /// the order's id on the UI dispatcher.
        /// </summary>
        private static void Press(ServeScene scene, object callback, Order order) =>
            scene.Harness.Views.RunOnUi(() => ((Action<Guid>)callback)(order.Id));

        /// <summary>
        /// Removal is judged by three effects: the problem flag, its fixed comment text (read once
        /// the flag is seen), and the delivery id among the transport server's utilized ids.
        /// </summary>
        private static void AssertUtilized(ServeScene scene, DeliveryOrder order)
        {
            PluginHarness.WaitUntil(() => scene.Read(order).HasProblem, what: "problem mark");
            Assert.Equal("Утилизирован", scene.Read(order).ProblemComment);
            PluginHarness.WaitUntil(() => scene.Transport.Utilized.Contains(order.DeliveryId.ToString()), what: "utilized flag");
        }

        [Fact]
        public void AutoServeWorkerServesGroupBAndCOrdersOnlyAfterTheDelay()
        {
            // With this flag set, the null-origin pickups below are handled by the plug-in.
            using (var scene = new ServeScene(c => c.ProcessOrdersWithoutSource = true))
            {
                var tenMinutesAgo = DateTime.Now.AddMinutes(-10);
                var groupB = scene.AddPickup(null);
                var hall = scene.Host.AddHallOrder(new OrderLine("Суп", scene.Kitchen));
                scene.Place(groupB, tenMinutesAgo);
                scene.Place(hall, tenMinutesAgo);
                var noCompletionTime = scene.AddPickup(null);
                // Runs after the kitchen marks the order processed and before the tray count is
                // answered, so the order gets cells but no completion time.
                scene.Place(noCompletionTime, beforeAnswer: () => scene.ClearCompletionTimes(noCompletionTime));
                var worker = scene.Harness.Resolve<AutoServeWorker>();

                // Under the configuration the scene sets, this tick serves none of the three
                // orders, not even those processed ten minutes ago.
                worker.Elapsed();
                Assert.False(scene.Served(groupB) || scene.Served(hall) || scene.Served(noCompletionTime));

                // A 5-minute delay makes the orders completed 10 minutes ago due (10 > 5); the
                // order with no completion time is still not served.
                scene.Harness.Configure(c => c.AutoServeDelayMinutes = 5);
                worker.Elapsed();
                Assert.True(scene.Served(groupB) && scene.Served(hall));
                Assert.False(scene.Served(noCompletionTime));
            }
        }

        [Fact]
        public void OverdueDialogListsGroupAOrdersReadyTooLongAndItsRowsRemoveOrServe()
        {
            using (var scene = new ServeScene())
            {
                var longAgo = DateTime.Now.AddMinutes(-20);
                // The delivery id is what the transport server later reports as utilized when this
                // order is removed.
                var toRemove = scene.AddPickup("EVO", Guid.NewGuid());
                var toIssue = scene.AddPickup("EVO web");
                var recent = scene.AddPickup("EVO");
                var noCompletionTime = scene.AddPickup("EVO");
                var hall = scene.Host.AddHallOrder(new OrderLine("Суп", scene.Kitchen));
                scene.Place(toRemove, longAgo);
                scene.Place(toIssue, longAgo);
                // Five minutes ago, as against 20 for the others, so this order is expected to
                // stay off the overdue list.
                scene.Place(recent, DateTime.Now.AddMinutes(-5));
                scene.Place(noCompletionTime, longAgo);
                // Cleared after placement, so this order has cells but no completion time and is
                // expected to stay off the list.
                scene.ClearCompletionTimes(noCompletionTime);
                scene.Place(hall, longAgo);
                var handler = scene.Harness.Resolve<KitchenOrderChangedHandler>();

                handler.CheckAndShowOverdueOrders();
                // Exactly one dialog call is expected. Argument 0 holds the overdue rows, and only
                // toRemove and toIssue should be listed; both sides are sorted so row order does
                // not matter.
                var dialog = Assert.Single(scene.Harness.Views.CallsOf(nameof(IViewService.ShowOverdueOrdersDialog)));
                Assert.Equal(new[] { toRemove.Id, toIssue.Id }.OrderBy(id => id),
                    ((List<OverdueOrderInfo>)dialog[0]).Select(o => o.OrderId).OrderBy(id => id));

                Press(scene, dialog[1], toRemove);
                AssertUtilized(scene, toRemove);
                // The hall order was not listed; pressing serve on it must leave it unserved, as
                // checked below.
                Press(scene, dialog[2], hall);
                Press(scene, dialog[2], toIssue);
                PluginHarness.WaitUntil(() => scene.Served(toIssue), what: "order served by hand");
                Assert.False(scene.Served(hall));

                // After both listed orders are handled, a second check opens no new dialog, so the
                // call count stays at one.
                handler.CheckAndShowOverdueOrders();
                Assert.Single(scene.Harness.Views.CallsOf(nameof(IViewService.ShowOverdueOrdersDialog)));
            }
        }

        [Fact]
        public void RetryDialogRowsRemoveAnOrderFreeingItsCellsAndServeAnother()
        {
            // A single cabinet of four cells: with two orders placed, the third placement ends in
            // the retry dialog the test waits for.
            using (var scene = new ServeScene(c =>
                   {
                       c.BoxCount = 1;
                       c.CellCountPerBox = 4;
                   }))
            {
                var toRemove = scene.AddPickup("EVO", Guid.NewGuid());
                var toIssue = scene.AddPickup("EVO");
                scene.Place(toRemove);
                scene.Place(toIssue);
                // Process rather than Place, because this order is not expected to get cells; only
                // its tray dialog is answered.
                scene.Process(scene.AddPickup("EVO"));
                object[] dialog = null;
                PluginHarness.WaitUntil(() => (dialog = scene.Harness.Views.CallsOf(nameof(IViewService.ShowPlacementRetryDialog)).FirstOrDefault()) != null,
                    what: "retry dialog");
                // Read before removal, since removal frees these cells.
                var removedCells = scene.Cells(toRemove);

                // Argument 6 of the retry dialog call is used as the remove callback, and argument
                // 7 below as the serve callback.
                Press(scene, dialog[6], toRemove);
                AssertUtilized(scene, toRemove);
                var freeCells = scene.Harness.Resolve<IFreeCellsService>();
                // Cells are matched by value with PlacementCellEqualityComparer; the check is
                // polled because freeing happens asynchronously.
                PluginHarness.WaitUntil(() => removedCells.All(c => freeCells.CalculateFreeCells().Contains(c, new PlacementCellEqualityComparer())),
                    what: "cells of the removed order freed");

                Press(scene, dialog[7], toIssue);
                PluginHarness.WaitUntil(() => scene.Served(toIssue), what: "order served by hand");
            }
        }

        [Fact]
        public void ServedSelfPickupOrderIsClosedAndALockedOneIsLeftToTheOtherTerminal()
        {
            using (var scene = new ServeScene())
            {
                var served = scene.AddPickup("EVO");
                var locked = scene.AddPickup(null);
                // Two lines, with only the first served below, so this order is only partly served
                // and stays New.
                var partly = scene.AddPickup("EVO", lines: 2);
                // A source outside the processed ones, so this order stays open even when fully
                // served.
                var otherSource = scene.AddPickup("Яндекс Еда");
                // Lets the null-origin locked order qualify, so its staying open comes from the
                // lock alone.
                scene.Harness.Configure(c => c.ProcessOrdersWithoutSource = true);
                // The plug-in's payment attempt then meets an edit-session lock; the log line
                // below is how that outcome is observed.
                scene.Host.LockOrder(locked.Id);

                foreach (var order in new Order[] { served, locked, otherSource })
                    scene.Host.SetKitchenItemsStatus(order.Id, KitchenOrderItemProcessingStatus.Served);
                // The last argument limits the status change to the first item only.
                scene.Host.SetKitchenItemsStatus(partly.Id, KitchenOrderItemProcessingStatus.Served, partly.Items[0].Id);

                PluginHarness.WaitUntil(() => scene.Read(served).Status == OrderStatus.Closed, what: "served order closed");
                // The expected log line names the locked order's id and the PayOrder call that hit
                // the lock, while the order itself stays New.
                PluginHarness.WaitUntil(() => scene.Harness.ReadLog().Contains($"Заказ \"{locked.Id}\": блокировка сессии редактирования при PayOrder(isPaymentLocal: true)"),
                    what: "lock read as closed elsewhere");
                Assert.Equal(OrderStatus.New, scene.Read(locked).Status);
                Assert.Equal(OrderStatus.New, scene.Read(partly).Status);
                Assert.Equal(OrderStatus.New, scene.Read(otherSource).Status);
            }
        }
    }
}
