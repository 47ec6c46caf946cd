/*
 * Constructs the plug-in's dialog view models directly, with services resolved from a live
 * harness, and drives their ReactiveUI commands through Run. Each test asserts only state produced
 * before a command closes its view. That state is the tray-count callback, the config handed to
 * the save callback, the lists stored by the configuration service, the cells overview grid, and
 * whether retries stop once the window closes. Outcomes are polled with WaitUntil, and lists
 * written from callbacks are locked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.App.Models.Placement;
using Plugin.App.Wpf.ViewModels;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.Interfaces;
using Plugin.Sdk.Wpf.ViewModels;
using ReactiveUI;
using Resto.Front.Api;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.InMemory;
using Xunit;
using ILogger = Serilog.ILogger;

namespace Plugin.Tests
{
    /// <summary>
    /// The dialogs' view models under Mono (no window): their Close() fails here (no
    /// Dispatcher.Invoke(Action)) into the command's ThrownExceptions, so only what happens before
    /// it is asserted.
    /// </summary>
    public class ViewModelTests
    {
        /// <summary>
        /// One shared screen with a null window, for view models that never need a real host
        /// window.
        /// </summary>
        private static readonly IScreen Screen = new AppRouterScreen(null);

        /// <summary>
        /// Subscribing to ThrownExceptions and giving Execute an error handler keep a failing
        /// command, such as the failing Close, from surfacing as an unhandled error; results are
        /// discarded.
        /// </summary>
        private static void Run<TParam, TResult>(ReactiveCommand<TParam, TResult> command, TParam arg)
        {
            command.ThrownExceptions.Subscribe(_ => { });
            command.Execute(arg).Subscribe(_ => { }, _ => { });
        }

        [Fact]
        public void TrayCountCommandHandsTheCountToItsCallbackOnlyForOneToSix()
        {
            using (var harness = new PluginHarness())
            {
                var picked = new List<int>();
                // The callback locks the list because the command may call it off the test thread;
                // the never-emitting observable means no placement ever arrives for this dialog.
                var vm = new TrayCountSelectionViewModel(harness.Resolve<ILogger>(), Screen, Guid.NewGuid(), "7",
                    n => { lock (picked) picked.Add(n); }, Observable.Never<(Guid, List<PlacementCell>)>(),
                    harness.Resolve<RemoteConfigurationService<OrderPickupConfig>>());

                // Three arguments in turn: the integer 7 lies outside 1 to 6, the next text is not
                // digits, and the text "4" parses to 4, so only 4 should reach the callback.
                Run(vm.SelectTrayCountCommand, 7);
                Run(vm.SelectTrayCountCommand, "два");
                Run(vm.SelectTrayCountCommand, "4");
                // Waits for the first callback before comparing the whole list.
                PluginHarness.WaitUntil(() => { lock (picked) return picked.Count > 0; }, what: "tray count callback");
                Assert.Equal(new[] { 4 }, picked);
            }
        }

        [Fact]
        public void ConfigurationEditorReactsToNewSourceTextAndSaveCopiesEditsToTheConfig()
        {
            using (var harness = new PluginHarness())
            {
                var config = harness.Resolve<RemoteConfigurationService<OrderPickupConfig>>().Get();
                OrderPickupConfig saved = null;
                // The save callback records the config instance it receives.
                var vm = new OrderPickupConfigurationViewModel(harness.Resolve<ILogger>(), Screen, harness.Views, config, c => saved = c);

                bool? canAdd = null;
                // Tracks the latest can-execute value; false is expected while the new source text
                // is empty.
                vm.AddSourceCommand.CanExecute.Subscribe(v => canAdd = v);
                PluginHarness.WaitUntil(() => canAdd == false, what: "add disabled for empty text");
                // Padded text still enables adding, and the saved list holds it trimmed.
                vm.NewSourceText = "  Касса ";
                PluginHarness.WaitUntil(() => canAdd == true, what: "[Reactive] NewSourceText reaching WhenAnyValue");

                Run(vm.AddSourceCommand, System.Reactive.Unit.Default);
                Run(vm.RemoveSourceCommand, "evo");
                vm.ProcessHallOrders = false;
                // A zero cell count is expected to be saved as 1, per the tuple assertion below.
                vm.CellCountPerBox = 0;
                vm.CloudApiLogin = "login";
                Run(vm.SaveCommand, System.Reactive.Unit.Default);

                PluginHarness.WaitUntil(() => saved != null, what: "save callback");
                // The same instance: the view model edits the config it was given instead of a
                // copy.
                Assert.Same(config, saved);
                Assert.Equal(new[] { "EVO web", "EVO iOS", "EVO Android", "Касса" }, saved.ProcessingSources);
                Assert.Equal((false, 1, "login"), (saved.ProcessHallOrders, saved.CellCountPerBox, saved.CloudApiLogin));
            }
        }

        [Fact]
        public void ConfigurationSubDialogsSaveTheirListsThroughTheConfigurationService()
        {
            using (var harness = new PluginHarness())
            {
                var host = harness.Host;
                var pickup = host.AddOrderType("Самовывоз", OrderServiceTypes.DeliveryByClient);
                host.AddOrderType("Курьер", OrderServiceTypes.DeliveryByCourier);
                var hot = host.AddCookingPlaceType("Горячий цех");
                var bar = host.AddCookingPlaceType("Бар");
                var logger = harness.Resolve<ILogger>();
                var operations = harness.Resolve<IOperationService>();
                var service = harness.Resolve<RemoteConfigurationService<OrderPickupConfig>>();
                var callbacks = 0;
                Action<OrderPickupConfig> onSaved = _ => callbacks++;

                // Job 20: ignored order types.
                var types = new OrderTypeIgnoreConfigurationViewModel(logger, Screen, operations, service, service.Get(), onSaved);
                // Only the pickup type is selected and the courier type is left off, so only the
                // pickup id should be saved.
                types.OrderTypeList.Items.Single(x => x.Name == "Самовывоз").Selected = true;
                Run(types.SaveCommand, System.Reactive.Unit.Default);
                PluginHarness.WaitUntil(() => callbacks == 1, what: "order types saved");
                // Read back from the service, so the check covers what was stored and not only the
                // view model's state.
                Assert.Equal(new[] { pickup.Id }, service.Get().OrderTypeIgnoreIds);

                // Job 21: accepted cooking places.
                var places = new CookingPlacesConfigurationViewModel(logger, Screen, operations, service, service.Get(), onSaved);
                places.CookingPlaceTypeList.Items.Single(x => x.Id == hot.Id).Selected = true;
                Run(places.SaveCommand, System.Reactive.Unit.Default);
                PluginHarness.WaitUntil(() => callbacks == 2, what: "cooking places saved");
                Assert.Equal(new[] { hot.Id }, service.Get().AcceptedCookingPlaceIds);

                // Job 22: business-lunch boxes (1..BoxCount) and cooking places.
                var lunch = new BusinessLunchBoxConfigurationViewModel(logger, Screen, operations, service, service.Get(), onSaved);
                // One choice per box from 1 to BoxCount; three are expected from the configuration
                // as loaded.
                Assert.Equal(3, lunch.BoxChoiseList.Count);
                lunch.BoxChoiseList.Items.Single(x => x.Id == 2).Selected = true;
                lunch.CookingPlaceTypeList.Items.Single(x => x.Id == bar.Id).Selected = true;
                Run(lunch.SaveCommand, System.Reactive.Unit.Default);
                PluginHarness.WaitUntil(() => callbacks == 3, what: "business-lunch boxes saved");

                var result = service.Get();
                // Only box 2 was selected, so it alone becomes BusinessLunch and boxes 1 and 3
                // stay Regular; the next lines check that the two earlier saves survived this one.
                Assert.Equal(new Dictionary<int, BoxType> { [1] = BoxType.Regular, [2] = BoxType.BusinessLunch, [3] = BoxType.Regular },
                    result.BoxTypes);
                Assert.Equal(new[] { bar.Id }, result.BusinessLunchCookingPlaceIds);
                Assert.Equal(new[] { pickup.Id }, result.OrderTypeIgnoreIds);
                Assert.Equal(new[] { hot.Id }, result.AcceptedCookingPlaceIds);
            }
        }

        [Fact]
        public void CellsOverviewShowsFreeAndTakenCellsPerCabinet()
        {
            using (var harness = new PluginHarness())
            {
                // Two cabinets of three cells each; the order is given cell 2 of cabinet 1 and
                // cell 3 of cabinet 2.
                harness.Configure(c => { c.BoxCount = 2; c.CellCountPerBox = 3; });
                var order = harness.Host.AddHallOrder(new OrderLine("Суп", harness.Host.AddCookingPlaceType("Горячий цех")));
                // Placement data is written directly, without the kitchen or the tray dialog.
                harness.Resolve<IPlacementExternalDataService>().WritePlacementData(order, new List<PlacementCell>
                {
                    new PlacementCell { CabinetNum = 1, Num = 2 },
                    new PlacementCell { CabinetNum = 2, Num = 3 },
                });
                var freeCells = harness.Resolve<IFreeCellsService>();
                // The occupied-cell cache updates asynchronously, so the view model is built only
                // after the cache counts both cells.
                PluginHarness.WaitUntil(() => freeCells.GetCachedOccupiedCells().Count == 2, what: "order's cells taken");

                var vm = new CellsOverviewViewModel(harness.Resolve<ILogger>(), Screen, freeCells);

                Assert.Equal(new[] { 1, 2 }, vm.Cabinets.Select(c => c.CabinetNumber));
                // Cell 2 of cabinet 1 and cell 3 of cabinet 2 are the cells written above, so only
                // they show as taken.
                Assert.Equal(new[] { "1:1+", "1:2-", "1:3+" }, vm.Cabinets[0].Cells.Select(Describe));
                Assert.Equal(new[] { "2:1+", "2:2+", "2:3-" }, vm.Cabinets[1].Cells.Select(Describe));
            }
        }

        [Fact]
        public void RetryDialogClosedByItsOwnWindowLooksForCellsNoMore()
        {
            using (var harness = new PluginHarness())
            {
                harness.Configure(c => { c.BoxCount = 1; c.CellCountPerBox = 1; });
                // A window whose Close only raises Closed, which lets the test close it directly.
                var window = new HostWindow();
                var retries = 0;
                PlacementRetryViewModel vm = null;
                // Created on the UI dispatcher; the retries counter records each time the view
                // model retries placement.
                harness.Views.RunOnUi(() => vm = new PlacementRetryViewModel(harness.Resolve<ILogger>(), new AppRouterScreen(window),
                    "1", 3, BoxType.Regular, null, () => retries++, null, null, null, harness.Resolve<IFreeCellsService>(),
                    harness.Resolve<ICellSelectionService>(), harness.Resolve<RemoteConfigurationService<OrderPickupConfig>>()));
                PluginHarness.WaitUntil(() => vm != null, what: "retry dialog");

                // The cashier closes the window by its X; then two cells become free.
                harness.Views.RunOnUi(window.Close);
                // Raising cells per box from 1 to 4 frees room in the single cabinet, which a
                // retry that was still running would pick up.
                harness.Configure(c => c.CellCountPerBox = 4);
                System.Threading.Thread.Sleep(4000); // past the three-second tick
                // No retry after the window closed means the view model stopped looking for cells.
                Assert.Equal(0, retries);
            }
        }

        /// <summary>A window that only reports its closing.</summary>
        private sealed class HostWindow : IHostWindow
        {
            /// <summary>
            /// A null Dispatcher, since nothing in this window runs on a thread.
            /// </summary>
            public System.Windows.Threading.Dispatcher Dispatcher => null;

            public event EventHandler Closed;

            public void Close() => Closed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Formats a cell as cabinet:number followed by + when free or - when taken; for example,
        /// 1:2- is cell 2 of cabinet 1, taken.
        /// </summary>
        private static string Describe(CellViewModel cell) => $"{cell.CabinetNumber}:{cell.CellNumber}{(cell.IsFree ? "+" : "-")}";
    }
}
