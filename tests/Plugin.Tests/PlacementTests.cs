/*
 * Exercises the placement flow that starts when the kitchen marks a self-pickup order Processed.
 * The flow covers the tray dialog, the cells chosen after the shared anchor, the placement written
 * to the order and its kitchen order, the placement hint and the printed cheque, as well as the
 * warning, filter and retry paths. PickupHost wraps PluginHarness with a hot kitchen and a
 * self-pickup order type created before the plug-in starts. It also offers helpers to create group
 * A orders, write placements as another terminal would, read placements back as sorted (box, cell)
 * lists and wait for calls recorded by the fake view service. Because tests compare these sorted
 * lists, the order of cells in the JSON does not matter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Models.Configs;
using Plugin.App.Models.Placement;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.InMemory;
using Xunit;
using static Resto.Front.Api.Data.Kitchen.KitchenOrderItemProcessingStatus;

namespace Plugin.Tests
{
    /// <summary>
    /// The plug-in on a host with a hot kitchen and a self-pickup order type. The host terminal is
    /// not its group's main one, so no livestate snapshots are sent.
    /// </summary>
    internal sealed class PickupHost : IDisposable
    {
        /// <summary>
        /// The external-data key under which placements are stored on both the order and its
        /// kitchen order.
        /// </summary>
        public const string CellsKey = "braleria.icity.pickup.cells";

        /// <summary>
        /// The callback runs inside the harness before the plug-in starts. Host, Kitchen and
        /// PickupType are assigned there first, so a caller's beforeStart can already use them to
        /// create orders that exist at start.
        /// </summary>
        public PickupHost(Action<PickupHost> beforeStart = null)
        {
            Harness = new PluginHarness(host =>
            {
                Host = host;
                host.SetHostTerminalMain(false);
                Kitchen = host.AddCookingPlaceType("Горячий цех");
                PickupType = host.AddOrderType("Самовывоз", OrderServiceTypes.DeliveryByClient);
                beforeStart?.Invoke(this);
            });
        }

        public PluginHarness Harness { get; }
        public InMemoryHost Host { get; private set; }
        public ICookingPlaceType Kitchen { get; private set; }
        public IOrderType PickupType { get; private set; }
        public FakeViewService Views => Harness.Views;

        /// <summary>A group A order (self-pickup from "EVO"); one soup from the kitchen by default.</summary>
        public DeliveryOrder AddPickupOrder(params OrderLine[] lines) =>
            Host.AddDeliveryOrder(PickupType, "EVO", null, lines.Length > 0 ? lines : new[] { new OrderLine("Суп", Kitchen) });

        /// <summary>
        /// Adds the kitchen to the accepted cooking places; more applies any further settings in
        /// the same Configure call.
        /// </summary>
        public void AcceptKitchen(Action<OrderPickupConfig> more = null) =>
            Harness.Configure(c => { c.AcceptedCookingPlaceIds.Add(Kitchen.Id); more?.Invoke(c); });

        /// <summary>Placement data written to the order as another terminal would.</summary>
        public void Place(Guid orderId, params (int Box, int Num)[] cells)
        {
            // Serialized from PlacementContract with System.Text.Json; each tuple's Box becomes
            // CabinetNum.
            var json = JsonSerializer.Serialize(new PlacementContract
            {
                Cells = cells.Select(c => new PlacementCell { CabinetNum = c.Box, Num = c.Num }).ToList()
            });
            Host.Operations.AddOrUpdateOrderExternalData(Host.Operations.GetOrderById(orderId), CellsKey, json, true);
        }

        public Order Order(Guid orderId) => (Order)Host.Operations.GetOrderById(orderId);

        /// <summary>
        /// Returns null when the order has no placement entry yet, which lets tests tell "not
        /// placed" apart from a placement.
        /// </summary>
        public List<(int, int)> PlacedCells(Guid orderId) =>
            Order(orderId).ExternalData.TryGetValue(CellsKey, out var entry) ? Cells(entry.Value) : null;

        public static List<(int, int)> Cells(string json) => Cells(JsonSerializer.Deserialize<PlacementContract>(json).Cells);

        /// <summary>
        /// Sorting by the (box, cell) tuple orders by box first, then by cell; for example,
        /// (2,6),(2,5) becomes (2,5),(2,6).
        /// </summary>
        public static List<(int, int)> Cells(IEnumerable<PlacementCell> cells) =>
            cells.Select(c => (c.CabinetNum, c.Num)).OrderBy(c => c).ToList();

        /// <summary>
        /// count is 1-based: the method waits until at least count calls exist and returns the
        /// arguments of the count-th one, so WaitForCall(m, 2) returns the second call even if more
        /// calls have followed.
        /// </summary>
        public object[] WaitForCall(string method, int count)
        {
            PluginHarness.WaitUntil(() => Views.CallsOf(method).Count >= count, what: method);
            return Views.CallsOf(method)[count - 1];
        }

        public void Dispose() => Harness.Dispose();
    }

    /// <summary>Jobs 2–5, 7, 8: from the kitchen's "Processed" to the placed order and its cheque.</summary>
    public class PlacementTests
    {
        [Fact]
        public void ProcessedPickupOrderIsPlacedInTwoCellsAfterTheAnchorAndItsChequePrinted()
        {
            using (var p = new PickupHost())
            {
                p.AcceptKitchen();
                // The anchor is at box 2, cell 4, so the two cells taken are the next ones, 5 and
                // 6, and the anchor then moves to cell 6.
                p.Host.Operations.AddOrUpdateCustomData("Regular-SharedAnchorCell", "{\"CabinetNum\":2,\"Num\":4}");
                // The water has no cooking place type: it takes no part in the kitchen checks.
                var order = p.AddPickupOrder(new OrderLine("Вода", null), new OrderLine("Суп", p.Kitchen) { Modifiers = new[] { "Сметана" } },
                    new OrderLine("Хлеб", p.Kitchen, 2));
                p.Host.SetKitchenItemsStatus(order.Id, Processed);

                // Waits for the printed cheque, then checks the other effects of the same
                // placement.
                PluginHarness.WaitUntil(() => p.Host.GetPrinted(p.Host.ReceiptChequePrinter).Count > 0, what: "cheque");
                var dialog = Assert.Single(p.Views.CallsOf(nameof(IViewService.ShowTrayCountSelectionDialog)));
                // The first two dialog arguments are the order id and the order number as a
                // string.
                Assert.Equal(new object[] { order.Id, "1" }, dialog.Take(2));

                var expected = new List<(int, int)> { (2, 5), (2, 6) };
                var stored = p.Order(order.Id);
                Assert.Equal(expected, PickupHost.Cells(stored.ExternalData[PickupHost.CellsKey].Value));
                // The same placement JSON is copied to the kitchen order.
                Assert.Equal(stored.ExternalData[PickupHost.CellsKey].Value, p.Host.GetKitchenOrderOf(order.Id).ExternalData[PickupHost.CellsKey].Value);
                Assert.StartsWith("Бокс: 2. Ячейки: 5, 6", stored.Comment);
                Assert.Contains("\"Num\":6", p.Host.Operations.TryGetCustomData("Regular-SharedAnchorCell"));
                // The occupancy cache already holds the new cells when this assertion runs, with
                // no separate reload.
                Assert.Equal(expected, PickupHost.Cells(p.Harness.Resolve<IFreeCellsService>().GetCachedOccupiedCells()));

                var hint = Assert.Single(p.Views.CallsOf(nameof(IViewService.ShowPlacementHint)));
                Assert.Equal("1", hint[0]);
                Assert.Equal(expected, PickupHost.Cells((List<PlacementCell>)hint[1]));

                var cheque = Assert.Single(p.Host.GetPrinted(p.Host.ReceiptChequePrinter));
                // The f2 lines carry the order number, box and cells; each pair line holds the
                // name and amount of an item or modifier, with the water included.
                Assert.Equal(new[] { "Заказ: #1", "Бокс: 2", "Ячейки: 5, 6" }, cheque.Descendants("f2").Select(e => e.Value));
                Assert.Equal(new[] { "Вода 1", "Суп 1", "Сметана 1", "Хлеб 2" },
                    cheque.Descendants("pair").Select(e => $"{e.Attribute("left")?.Value} {e.Attribute("right")?.Value}"));

                // The placement's own kitchen echo is skipped: no "already placed" warning follows.
                Thread.Sleep(500);
                Assert.Empty(p.Host.WarningMessages);
                Assert.Single(p.Views.CallsOf(nameof(IViewService.ShowTrayCountSelectionDialog)));
            }
        }

        [Fact]
        public void OpenTrayDialogHearsWhenAnotherPackerPlacedTheOrder()
        {
            using (var p = new PickupHost())
            {
                p.AcceptKitchen();
                // With no answer set, the dialog stays open, so its update stream can be observed.
                p.Views.TrayCountAnswer = null;
                var order = p.AddPickupOrder();
                p.Host.SetKitchenItemsStatus(order.Id, Processed);
                var dialog = p.WaitForCall(nameof(IViewService.ShowTrayCountSelectionDialog), 1);

                var heard = new List<(Guid, List<(int, int)>)>();
                // Argument 3 of the dialog call is an observable of (order id, cells) updates; the
                // list is locked because notifications may arrive on another thread.
                using (((IObservable<(Guid, List<PlacementCell>)>)dialog[3]).Subscribe(u => { lock (heard) heard.Add((u.Item1, PickupHost.Cells(u.Item2))); }))
                {
                    p.Place(order.Id, (3, 7), (3, 8));
                    p.AddPickupOrder(); // another order changing right after hides nothing
                    PluginHarness.WaitUntil(() => { lock (heard) return heard.Count > 0; }, what: "outside placement");
                }

                // There is exactly one update, for this order, carrying the cells written from
                // outside, and no cheque is printed because this terminal did not place the order.
                var update = Assert.Single(heard);
                Assert.Equal(order.Id, update.Item1);
                Assert.Equal(new List<(int, int)> { (3, 7), (3, 8) }, update.Item2);
                Assert.Empty(p.Host.GetPrinted(p.Host.ReceiptChequePrinter));
            }
        }

        [Fact]
        public void NoTrayDialogForOrdersOutsideTheFilters()
        {
            using (var p = new PickupHost())
            {
                var bar = p.Host.AddCookingPlaceType("Бар");
                var ignored = p.Host.AddOrderType("Самовывоз персонала", OrderServiceTypes.DeliveryByClient);
                p.AcceptKitchen(c =>
                {
                    c.OrderTypeIgnoreIds.Add(ignored.Id);
                    c.ProcessHallOrders = false;
                });
                p.Views.TrayCountAnswer = null;

                // Only the drink from the bar is ready; the soup from the accepted kitchen is not.
                var barReady = p.AddPickupOrder(new OrderLine("Суп", p.Kitchen), new OrderLine("Морс", bar));
                p.Host.SetKitchenItemsStatus(barReady.Id, Processed, barReady.Items[1].Id);
                // Each of these orders is fully Processed from the accepted kitchen but fails one
                // filter: an ignored order type, a hall order while hall orders are off, and an
                // unlisted source.
                foreach (var other in new Order[]
                         {
                             p.Host.AddDeliveryOrder(ignored, "EVO", null, new OrderLine("Суп", p.Kitchen)),
                             p.Host.AddHallOrder(new OrderLine("Суп", p.Kitchen)),
                             p.Host.AddDeliveryOrder(p.PickupType, "Яндекс Еда", null, new OrderLine("Суп", p.Kitchen)),
                         })
                {
                    p.Host.SetKitchenItemsStatus(other.Id, Processed);
                }

                var accepted = p.AddPickupOrder();
                p.Host.SetKitchenItemsStatus(accepted.Id, Processed);
                p.WaitForCall(nameof(IViewService.ShowTrayCountSelectionDialog), 1);
                // A short pause so that a dialog for any of the earlier orders, which were
                // processed first, would also have been recorded.
                Thread.Sleep(200);
                // Only the accepted order got a dialog.
                Assert.Equal(accepted.Id, Assert.Single(p.Views.CallsOf(nameof(IViewService.ShowTrayCountSelectionDialog)))[0]);
            }
        }

        [Fact]
        public void AlreadyPlacedOrderGetsWarningNotASecondDialog()
        {
            using (var p = new PickupHost())
            {
                p.AcceptKitchen();
                var order = p.AddPickupOrder();
                // The order is placed from outside before it turns Processed, so the plug-in warns
                // with the stored box and cells instead of asking for trays.
                p.Place(order.Id, (2, 4), (2, 5));
                p.Host.SetKitchenItemsStatus(order.Id, Processed);

                PluginHarness.WaitUntil(() => p.Host.WarningMessages.Count > 0, what: "warning");
                Assert.Equal("Заказ №1 уже размещен: бокс 2, ячейки 4,5.", Assert.Single(p.Host.WarningMessages));
                Assert.Empty(p.Views.CallsOf(nameof(IViewService.ShowTrayCountSelectionDialog)));
            }
        }

        [Fact]
        public void NoFreeCellsAsksToRetryCancelRollsBackAndRetryPlacesOnceTheCellIsFree()
        {
            DeliveryOrder holder = null;
            using (var p = new PickupHost(h =>
                   {
                       // Sets Processing1 as the step just before Processed, which is the status
                       // the cancel below rolls back to.
                       h.Host.SetAvailableKitchenStatuses(Idle, Processing1, Processed, Served);
                       holder = h.AddPickupOrder();
                       // The holder takes the only cell and is not served, so it is listed as the
                       // order holding that cell.
                       h.Place(holder.Id, (1, 1));
                       h.Host.SetKitchenItemsStatus(holder.Id, Processed);
                   }))
            {
                p.AcceptKitchen(c =>
                {
                    // One box with one cell, so the holder leaves no room.
                    c.BoxCount = 1;
                    c.CellCountPerBox = 1;
                });
                p.Views.TrayCountAnswer = 2;
                var order = p.AddPickupOrder();
                p.Host.SetKitchenItemsStatus(order.Id, Processed);

                var retry = p.WaitForCall(nameof(IViewService.ShowPlacementRetryDialog), 1);
                // The retry dialog's arguments are the order number "2", the 2 trays asked for and
                // the box type, followed by the orders holding cells; the retry action is at index
                // 4 and the cancel action at index 5.
                Assert.Equal(new object[] { "2", 2, BoxType.Regular }, retry.Take(3));
                var holding = Assert.Single((List<OverdueOrderInfo>)retry[3]);
                Assert.Equal((holder.Id, "1"), (holding.OrderId, holding.OrderNumber));
                Assert.Equal(new List<(int, int)> { (1, 1) }, PickupHost.Cells(holding.PlacementCells));

                // Cancel: the kitchen status steps back to the section's previous status.
                p.Views.RunOnUi((Action)retry[5]);
                PluginHarness.WaitUntil(() => p.Host.GetKitchenOrderOf(order.Id).Items.All(i => i.ProcessingStatus == Processing1), what: "rollback");
                // Cancel writes no placement.
                Assert.Null(p.PlacedCells(order.Id));

                // The rollback's own echo is skipped once; the kitchen's next "Processed" starts again.
                Thread.Sleep(500);
                // This new Processed must not be taken as the echo, so a second retry dialog
                // follows.
                p.Host.SetKitchenItemsStatus(order.Id, Processed);
                retry = p.WaitForCall(nameof(IViewService.ShowPlacementRetryDialog), 2);
                Assert.Null(p.PlacedCells(order.Id));

                // Serving the holder frees the cell; the test waits for the cache to show it free
                // before retrying.
                p.Host.SetKitchenItemsStatus(holder.Id, Served);
                PluginHarness.WaitUntil(() => p.Harness.Resolve<IFreeCellsService>().GetCachedOccupiedCells().Count == 0, what: "cell freed");
                p.Views.RunOnUi((Action)retry[4]);
                PluginHarness.WaitUntil(() => p.PlacedCells(order.Id) != null, what: "placement");
                // The retry places the order in the freed cell (1,1).
                Assert.Equal(new List<(int, int)> { (1, 1) }, p.PlacedCells(order.Id));
            }
        }
    }
}
