using System.Linq;
using Plugin.App.Workers;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Organization;
using TerminalService.Sdk;
using TerminalService.Sdk.Interfaces;
using Xunit;

namespace Plugin.Tests
{
    /// <summary>Job 1: the start builds the container and precreates the handlers and workers; Dispose stops them.</summary>
    public class StartTests
    {
        [Fact]
        public void StartPrecreatesHandlersAndWorkersAndDisposeStopsThem()
        {
            using (var harness = new PluginHarness())
            {
                Assert.Contains("Настройка инфракрасных зон выдачи", harness.Host.PluginsMenuButtons);
                var terminal = (InProcessTerminalService)harness.Resolve<ITerminalService>();
                Assert.Equal(6, terminal.SubscribedTaskNames.Count(n => n.StartsWith("iiko_plugin_files_")));
                Assert.Same(harness.Resolve<AutoServeWorker>(), harness.Resolve<AutoServeWorker>());
                Assert.NotNull(harness.Resolve<EfoodServedWorker>());

                var kitchen = harness.Host.AddCookingPlaceType("Горячий цех");
                harness.Configure(c => c.AcceptedCookingPlaceIds.Add(kitchen.Id));
                harness.Plugin.Dispose();

                var pickup = harness.Host.AddOrderType("Самовывоз", OrderServiceTypes.DeliveryByClient);
                var order = harness.Host.AddDeliveryOrder(pickup, "EVO", null, new Resto.Front.Api.InMemory.OrderLine("Суп", kitchen));
                harness.Host.SetKitchenItemsStatus(order.Id, KitchenOrderItemProcessingStatus.Processed);
                System.Threading.Thread.Sleep(500);
                Assert.Empty(harness.Views.Calls);
            }
        }
    }
}
