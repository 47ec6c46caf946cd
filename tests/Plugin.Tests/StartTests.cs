/*
 * Checks start-up and shutdown of the plug-in on one harness. After start, it expects a menu
 * button, six subscriptions with the files prefix on the in-process terminal service, and start
 * messages for both workers in the log. After Plugin.Dispose, a fully served self-pickup order is
 * left open. The harness's own Dispose later disposes the plug-in a second time.
 */
using System.Linq;
using System.Threading;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.InMemory;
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
                // Counts only subscriptions whose task name starts with the files prefix.
                Assert.Equal(6, terminal.SubscribedTaskNames.Count(n => n.StartsWith("iiko_plugin_files_")));
                var log = harness.ReadLog();
                Assert.Contains("Worker AutoServeWorker запущен", log);
                Assert.Contains("Worker EfoodServedWorker запущен", log);

                // After the stop a served self-pickup order is no longer closed by the plug-in.
                harness.Plugin.Dispose();
                var pickup = harness.Host.AddOrderType("Самовывоз", OrderServiceTypes.DeliveryByClient);
                var order = harness.Host.AddDeliveryOrder(pickup, "EVO", null, new OrderLine("Суп", harness.Host.AddCookingPlaceType("Горячий цех")));
                harness.Host.SetKitchenItemsStatus(order.Id, KitchenOrderItemProcessingStatus.Served);
                // An absence cannot be polled for, so the test waits a fixed 1.5 s and then checks
                // that the order is still New.
                Thread.Sleep(1500);
                Assert.Equal(OrderStatus.New, harness.Host.Operations.GetOrderById(order.Id).Status);
            }
        }
    }
}
