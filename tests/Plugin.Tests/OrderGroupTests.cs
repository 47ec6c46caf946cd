/*
 * Checks the A/B/C group predicates on a bare in-memory host, without the plug-in running. A is a
 * self-pickup order from a listed source, matched regardless of case. B is a self-pickup order
 * without a source, and counts only when ProcessOrdersWithoutSource is set. C is a hall order, and
 * counts only when ProcessHallOrders is set. In these cases MatchesAbcGroups is true exactly when
 * one of the three groups applies.
 */
using System.Collections.Generic;
using System.IO;
using Plugin.App.Extensions;
using Plugin.App.Models.Configs;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.InMemory;
using Xunit;

namespace Plugin.Tests
{
    /// <summary>The order groups A/B/C (src/Extensions/OrderFilterExtensions.cs) that jobs 2, 9, 11-13 rest on.</summary>
    public class OrderGroupTests
    {
        [Fact]
        public void GroupsFollowOrderTypeOriginAndConfigFlags()
        {
            var temp = Path.GetTempPath();
            using (var host = new InMemoryHost(temp, temp))
            {
                var pickup = host.AddOrderType("Самовывоз", OrderServiceTypes.DeliveryByClient);
                var courier = host.AddOrderType("Курьер", OrderServiceTypes.DeliveryByCourier);
                var fromEvoWeb = host.AddDeliveryOrder(pickup, "evo WEB", null);
                var fromOther = host.AddDeliveryOrder(pickup, "Яндекс", null);
                var courierFromEvo = host.AddDeliveryOrder(courier, "EVO", null);
                // A whitespace-only origin counts as no source for group B, unlike a source that
                // is simply not listed.
                var noOrigin = host.AddDeliveryOrder(pickup, " ", null);
                // This order has a null origin but a courier type, so it stays out of B, which
                // requires self-pickup.
                var courierNoOrigin = host.AddDeliveryOrder(courier, null, null);
                var hall = host.AddHallOrder();

                var config = new OrderPickupConfig
                {
                    ProcessingSources = new List<string> { "EVO", "EVO web" },
                    ProcessOrdersWithoutSource = false,
                    ProcessHallOrders = false,
                };

                // A: pickup order from a listed source, whatever the case.
                Assert.True(fromEvoWeb.MatchesGroupA(config));
                Assert.True(fromEvoWeb.MatchesAbcGroups(config));
                // An unlisted source falls into no group, whether the flags are off or on.
                Assert.False(fromOther.MatchesAbcGroups(config));
                Assert.False(courierFromEvo.MatchesAbcGroups(config));
                Assert.False(noOrigin.MatchesGroupA(config));
                // B and C only when their flags are on.
                Assert.False(noOrigin.MatchesAbcGroups(config));
                Assert.False(hall.MatchesAbcGroups(config));

                // Turning both flags on brings in B and C without widening A.
                config.ProcessOrdersWithoutSource = true;
                config.ProcessHallOrders = true;
                Assert.True(noOrigin.MatchesGroupB(config));
                Assert.True(noOrigin.MatchesAbcGroups(config));
                Assert.False(courierNoOrigin.MatchesAbcGroups(config));
                // An order with a listed source stays out of B.
                Assert.False(fromEvoWeb.MatchesGroupB(config));
                Assert.True(hall.MatchesGroupC(config));
                Assert.False(fromOther.MatchesGroupC(config));
                Assert.False(fromOther.MatchesAbcGroups(config));
            }
        }
    }
}
