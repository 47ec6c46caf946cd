/*
 * Tests the order-pickup configuration service and the administrator's menu button, both run
 * against a full PluginHarness. The first test reads the defaults, then saves changes to
 * order_pickup_config.json and checks that later reads are independent copies. The second test
 * presses the menu button as a non-administrator and then as an administrator. It takes the config
 * and callback that FakeViewService recorded, calls the callback on the UI dispatcher, and polls
 * until the saved config and the re-warmed cell cache show up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.App.Models.Placement;
using Plugin.Sdk.Services;
using Xunit;

namespace Plugin.Tests
{
    /// <summary>Job 23 (configuration load, defaults, save) and job 18 (the administrator's menu button).</summary>
    public class ConfigurationTests
    {
        /// <summary>
        /// Caption of the plug-ins menu button that the host matches when PressPluginsMenuButton is
        /// called.
        /// </summary>
        private const string MenuButton = "Настройка инфракрасных зон выдачи";

        [Fact]
        public void ConfigurationDefaultsSaveAndIndependentCopies()
        {
            using (var harness = new PluginHarness())
            {
                var service = harness.Resolve<RemoteConfigurationService<OrderPickupConfig>>();
                var file = Path.Combine(harness.PluginsRoot, "Plugin", "order_pickup_config.json");
                // No file exists before the first save, so the Get below has to produce the
                // defaults without reading one.
                Assert.False(File.Exists(file));

                var defaults = service.Get();
                Assert.Equal(new[] { "EVO", "EVO web", "EVO iOS", "EVO Android" }, defaults.ProcessingSources);
                Assert.Equal((3, 12, 15, 15, 4), (defaults.BoxCount, defaults.CellCountPerBox, defaults.OverdueDelayMinutes,
                    defaults.AutoServeDelayMinutes, defaults.TraySelectionCloseDelaySeconds));
                Assert.True(defaults.ProcessHallOrders);
                Assert.False(defaults.ProcessOrdersWithoutSource);
                Assert.Null(defaults.CloudApiLogin);

                defaults.BoxCount = 5;
                defaults.ProcessingSources = new List<string> { "Касса" };
                // Save is the only step here that writes the file; the File.Exists check that
                // follows depends on it.
                service.Save(defaults);
                Assert.True(File.Exists(file));

                var copy = service.Get();
                Assert.Equal(5, copy.BoxCount);
                Assert.Equal(new[] { "Касса" }, copy.ProcessingSources);

                // Edits of a returned (or saved) instance stay out of the service until saved.
                copy.BoxCount = 9;
                // ProcessingSources is a mutable list, so an Add on a returned copy would leak
                // into the service if Get shared its list.
                copy.ProcessingSources.Add("EVO");
                // Changing the instance that was already passed to Save must not change what Get
                // returns: CellCountPerBox stays 12, not 1.
                defaults.CellCountPerBox = 1;
                var again = service.Get();
                Assert.Equal((5, 12), (again.BoxCount, again.CellCountPerBox));
                Assert.Equal(new[] { "Касса" }, again.ProcessingSources);
            }
        }

        [Fact]
        public void MenuButtonOpensEditorOnlyForAdministratorAndSaveCallbackSavesAndRewarmsCells()
        {
            using (var harness = new PluginHarness())
            {
                // BoxCount 4 differs from the default 3, which lets the test tell that the dialog
                // got the current config.
                harness.Configure(c => c.BoxCount = 4);

                harness.Host.PressPluginsMenuButton(MenuButton, asAdministrator: false);
                Assert.Empty(harness.Views.CallsOf(nameof(FakeViewService.ShowConfigurationDialog)));
                // The refusal is checked only through the log text, polled by WaitUntil, because
                // it leaves no dialog call behind.
                PluginHarness.WaitUntil(() => harness.ReadLog().Contains("«Ошибка доступа»"), what: "access refusal notice");

                harness.Host.PressPluginsMenuButton(MenuButton, asAdministrator: true);
                // Record keeps arguments in parameter order, so call[0] is the config shown and
                // call[1] is the save callback.
                var call = Assert.Single(harness.Views.CallsOf(nameof(FakeViewService.ShowConfigurationDialog)));
                var shown = (OrderPickupConfig)call[0];
                Assert.Equal(4, shown.BoxCount);

                // A cell marked taken by hand is dropped when the save re-warms the cells from the orders.
                var freeCells = harness.Resolve<IFreeCellsService>();
                freeCells.PatchOccupancyMarkCellOccupied(new PlacementCell { CabinetNum = 1, Num = 1 });
                Assert.Single(freeCells.GetCachedOccupiedCells());

                shown.CellCountPerBox = 6;
                // The callback runs through the dispatcher's BeginInvoke, as the dialog's button
                // would, so nothing has happened yet when this line returns.
                harness.Views.RunOnUi(() => ((Action<OrderPickupConfig>)call[1])(shown));

                var service = harness.Resolve<RemoteConfigurationService<OrderPickupConfig>>();
                PluginHarness.WaitUntil(() => service.Get().CellCountPerBox == 6 && !freeCells.GetCachedOccupiedCells().Any(),
                    what: "config saved and cells re-warmed");
                // BoxCount is still 4, which shows that the shown instance was saved with only
                // CellCountPerBox changed.
                Assert.Equal(4, service.Get().BoxCount);
            }
        }
    }
}
