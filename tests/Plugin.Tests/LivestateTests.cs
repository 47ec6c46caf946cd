/*
 * Checks what the plug-in publishes to a local livestate server when orders change. Each test
 * builds a LivestateRun, which starts the server, points the ORDERS_LIVESTATE_SERVER environment
 * variable at its address and only then starts the plug-in, so the setting is in place before the
 * plug-in starts. Tests then change orders on the in-memory host and poll the server through Wait,
 * because publishing happens in the background. Status reads the "status" cell of the "order.core"
 * section, and it is null until the order has been published.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Plugin.App.Interfaces;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.InMemory;
using Servers;
using Xunit;

namespace Plugin.Tests
{
    /// <summary>Job 17: order snapshots published to the livestate server (stand-in on 127.0.0.1).</summary>
    public class LivestateTests
    {
        /// <summary>
        /// The environment variable holding the server address; LivestateRun saves its previous
        /// value and restores it around each test.
        /// </summary>
        private const string ServerVariable = "ORDERS_LIVESTATE_SERVER";

        [Fact]
        public void ChangedOrderIsPublishedWithCoreCellsAndLoyaltyAndItsAlternativeKeyOnce()
        {
            using (var run = new LivestateRun())
            {
                var host = run.Harness.Host;
                var kitchen = host.AddCookingPlaceType("Горячий цех");
                run.Harness.Configure(c => c.AcceptedCookingPlaceIds.Add(kitchen.Id));
                var pickup = host.AddOrderType("Самовывоз", OrderServiceTypes.DeliveryByClient);
                // Two burgers at 150 each, so both the item Sum and the core checkSum come to 2 ×
                // 150 = 300.
                var order = host.AddDeliveryOrder(pickup, "EVO", null,
                    new OrderLine("Бургер", kitchen, 2) { Price = 150m, Modifiers = new[] { "Сыр" } });
                // Setting the kitchen items to Processed starts the tray dialog, whose answer
                // produces the placement that is later published.
                host.SetKitchenItemsStatus(order.Id, KitchenOrderItemProcessingStatus.Processed);

                // The packer answers the tray dialog (3 trays → 2 cells); the placement is published.
                var orderRef = order.Id.ToString("D");
                // The placement is written after the first publish, so the test waits for a
                // section that already holds both lockers, not for just any sections.
                Wait(() => run.Server.Sections(orderRef)?["pickup.cells"]["lockers"].Count() == 2,
                    "pickup.cells with the placement");

                var sections = run.Server.Sections(orderRef);
                var core = sections["order.core"];
                Assert.Equal(order.Number, core.Value<int>("orderNumber"));
                Assert.Equal("cooking_completed", core.Value<string>("status"));
                Assert.Equal("pickup", core.Value<string>("orderType"));
                Assert.Equal("EVO", core.Value<string>("source"));
                Assert.Equal(300m, core.Value<decimal>("checkSum"));
                Assert.Empty(core["payments"]);
                var item = core["items"].Single();
                Assert.Equal("Бургер", item.Value<string>("Name"));
                Assert.Equal(2m, item.Value<decimal>("Amount"));
                Assert.Equal(300m, item.Value<decimal>("Sum"));
                Assert.Equal("Сыр", item["Modifiers"].Single().Value<string>("Name"));

                // The published lockers must match the cells stored on the order, in the same
                // order; each side is rendered as cabinet/num/locker label/cell label so one
                // comparison covers all four fields.
                var placed = run.Harness.Resolve<IPlacementExternalDataService>()
                    .ReadPlacementData(host.Operations.GetOrderById(order.Id)).Cells;
                Assert.Equal(
                    placed.Select(c => $"{c.CabinetNum}/{c.Num}/Бокс {c.CabinetNum}/Ячейка {c.Num}"),
                    sections["pickup.cells"]["lockers"].Select(l =>
                        $"{l.Value<int>("cabinetNum")}/{l.Value<int>("num")}/{l.Value<string>("locker")}/{l.Value<string>("cell")}"));
                // No discounts or bonuses were applied, so both loyalty sums are zero.
                Assert.Equal(0m, sections["loyalty.context"].Value<decimal>("discountSum"));
                Assert.Equal(0m, sections["loyalty.context"].Value<decimal>("bonusSum"));

                // Published before and after the placement: the key was registered on the first publish only.
                var alternativeKey = $"{host.Operations.GetHostTerminalsGroup().Id:D}:{order.Number}";
                // There is exactly one registration, although the order was published at least
                // twice; the key is the terminal group id and the order number joined by a colon.
                Assert.Equal(new[] { (orderRef, alternativeKey) }, run.Server.AlternativeKeys);
                // The order is still open, so no close time has been sent.
                Assert.Empty(run.Server.CloseTimes);
            }
        }

        [Fact]
        public void ClosedOrderSendsItsCloseTimeOnce()
        {
            using (var run = new LivestateRun())
            {
                var host = run.Harness.Host;
                var order = host.AddHallOrder(new OrderLine("Суп", host.AddCookingPlaceType("Горячий цех")));
                var orderRef = order.Id.ToString("D");
                Wait(() => run.Server.Sections(orderRef) != null, "the new order");

                // The cashier closes the order; the kitchen keeps cooking it afterwards.
                var closedAt = new DateTime(2025, 3, 1, 12, 30, 0, DateTimeKind.Local);
                // The host clock is fixed at the close moment so the reported close time is known;
                // the server receives it converted to UTC.
                host.Clock = () => closedAt;
                host.Operations.PayOrder(host.Operations.GetOrderById(order.Id), false, host.DefaultCredentials, null);
                Wait(() => run.Server.CloseTimes.Count > 0, "the close");

                // Kitchen changes after the close still publish new statuses, which gives later
                // publishes in which a repeated close would show up.
                host.SetKitchenItemsStatus(order.Id, KitchenOrderItemProcessingStatus.Processing1);
                Wait(() => Status(run.Server, orderRef) == "cooking_started", "cooking_started");
                host.SetKitchenItemsStatus(order.Id, KitchenOrderItemProcessingStatus.Processed);
                Wait(() => Status(run.Server, orderRef) == "cooking_completed", "cooking_completed");

                // Single proves the close was sent once, despite the two publishes that followed
                // it.
                var close = Assert.Single(run.Server.CloseTimes);
                Assert.Equal(orderRef, close.OrderId);
                Assert.Equal(closedAt.ToUniversalTime(), close.ClosedAt);
            }
        }

        [Fact]
        public void TerminalThatIsNotTheGroupsMainTerminalSendsNothing()
        {
            // beforeStart runs before the plug-in starts, so the terminal is already non-main when
            // the plug-in decides whether to publish.
            using (var run = new LivestateRun(host => host.SetHostTerminalMain(false)))
            {
                var host = run.Harness.Host;
                var order = host.AddHallOrder(new OrderLine("Суп", host.AddCookingPlaceType("Горячий цех")));
                host.SetKitchenItemsStatus(order.Id, KitchenOrderItemProcessingStatus.Processed);
                host.Operations.PayOrder(host.Operations.GetOrderById(order.Id), false, host.DefaultCredentials, null);

                System.Threading.Thread.Sleep(600); // three debounce windows
                // There is no condition to wait for, because the expected result is that no
                // requests arrive; the fixed sleep gives any queued publish time to reach the
                // server.
                Assert.Empty(run.Server.OrderIds);
                Assert.Empty(run.Server.AlternativeKeys);
                Assert.Empty(run.Server.CloseTimes);
                var log = run.Harness.ReadLog();
                // The log shows that the main-terminal check turned publishing off, and that the
                // subscription message was never written.
                Assert.Contains("текущий терминал не является MainTerminal", log);
                Assert.DoesNotContain("OrderSnapshot: подписка на OrderChanged и KitchenOrderChanged активна", log);
            }
        }

        [Fact]
        public void ServerDownIsLoggedAndLaterChangesArePublishedOnceItIsBack()
        {
            using (var run = new LivestateRun())
            {
                // Stopping the server before the order exists makes both the first publish and the
                // close fail.
                run.Server.Stop();
                var host = run.Harness.Host;
                var order = host.AddHallOrder(new OrderLine("Суп", host.AddCookingPlaceType("Горячий цех")));
                host.Operations.PayOrder(host.Operations.GetOrderById(order.Id), false, host.DefaultCredentials, null);
                // The test waits for the close failure and then expects the sections failure to be
                // logged too, both naming the order id in D format.
                Wait(() => run.Harness.ReadLog().Contains($"CloseOrderAsync вернул null для заказа \"{order.Id:D}\""),
                    "the failed close in the log");
                Assert.Contains($"SetSectionsAsync вернул null для заказа \"{order.Id:D}\"", run.Harness.ReadLog());

                // Back up: the next change publishes the sections, registers the key and retries the close.
                run.Server.Start();
                // Any kitchen change after the restart is enough; the close has to be retried with
                // it, since it was never delivered.
                host.SetKitchenItemsStatus(order.Id, KitchenOrderItemProcessingStatus.Processing1);
                var orderRef = order.Id.ToString("D");
                Wait(() => run.Server.CloseTimes.Count > 0, "the close after the restart");

                // The status reflects the new kitchen state, and the key and the close each arrive
                // exactly once.
                Assert.Equal("cooking_started", Status(run.Server, orderRef));
                Assert.Equal(orderRef, Assert.Single(run.Server.AlternativeKeys).OrderId);
                Assert.Equal(orderRef, Assert.Single(run.Server.CloseTimes).OrderId);
            }
        }

        // The first request of a run is slow under Mono (several seconds when other tests run too).
        private static void Wait(Func<bool> condition, string what) => PluginHarness.WaitUntil(condition, 30000, what);

        /// <summary>
        /// The null-conditional chain returns null while the server has no sections for the order,
        /// which lets Wait poll before the first publish.
        /// </summary>
        private static string Status(LivestateServer server, string orderRef) =>
            server.Sections(orderRef)?["order.core"].Value<string>("status");

        /// <summary>The server stand-in on a free port, the setting pointing at it, and the plug-in started after.</summary>
        private sealed class LivestateRun : IDisposable
        {
            /// <summary>
            /// The field initializer runs before the constructor body, so the old value is captured
            /// before the constructor overwrites the variable.
            /// </summary>
            private readonly string _savedSetting = Environment.GetEnvironmentVariable(ServerVariable);

            /// <summary>
            /// The server is started and the variable set before PluginHarness is built, because
            /// building the harness starts the plug-in. If the harness throws, Dispose stops the
            /// server and restores the variable before the exception is rethrown; Harness is still
            /// null then, which Dispose allows for.
            /// </summary>
            public LivestateRun(Action<InMemoryHost> beforeStart = null)
            {
                Server.Start();
                Environment.SetEnvironmentVariable(ServerVariable, Server.BaseAddress);
                try
                {
                    Harness = new PluginHarness(beforeStart);
                }
                catch
                {
                    Dispose();
                    throw;
                }
            }

            public LivestateServer Server { get; } = new LivestateServer();

            public PluginHarness Harness { get; }

            /// <summary>
            /// The plug-in is disposed before the server so it stops publishing first; restoring
            /// the saved value also restores the unset state when the variable had no value.
            /// </summary>
            public void Dispose()
            {
                Harness?.Dispose();
                Server.Dispose();
                Environment.SetEnvironmentVariable(ServerVariable, _savedSetting);
            }
        }
    }
}
