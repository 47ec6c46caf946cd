/*
 * Converts an OrderSnapshot into the outgoing SetOrderSectionsModel: a dictionary of three JSON
 * sections keyed by the constants below. Each section is an anonymous object serialized with
 * JObject.FromObject, so the JSON keys follow its camelCase property names. Null item, payment and
 * cell collections become empty arrays, and a null loyalty context becomes a default-constructed
 * one, so all three sections are always present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clients.Orders.Livestate.Models;
using Newtonsoft.Json.Linq;
using Plugin.App.OrderSnapshotLivestate.Models;

namespace Plugin.App.OrderSnapshotLivestate.Services
{
    /// <summary>
    /// Сборщик секций отправки (SetOrderSectionsModel).
    ///
    /// Секции — стабильные плагинные ключи без версии формата:
    /// - order.core — номер и id заказа, терминальная группа, статус, тип, источник, сумма, ожидаемое время, кухонный заказ, составляющие, оплаты;
    /// - pickup.cells — ячейки самовывоза;
    /// - loyalty.context — итоговые суммы скидок и бонусов.
    /// </summary>
    public sealed class OrderSnapshotSectionsPayloadBuilder
    {
        /// <summary>
        /// These strings are the dictionary keys in the payload, so renaming one changes what the
        /// receiving side reads.
        /// </summary>
        public const string SectionOrderCore = "order.core";
        public const string SectionPickupCells = "pickup.cells";
        public const string SectionLoyaltyContext = "loyalty.context";

        /// <summary>
        /// Only this entry point throws ArgumentNullException for a null snapshot; BuildSections
        /// has no such check.
        /// </summary>
        public SetOrderSectionsModel BuildSectionsModel(OrderSnapshot snapshot)
        {
            if (snapshot == null)
            {
                throw new ArgumentNullException(nameof(snapshot));
            }

            return new SetOrderSectionsModel
            {
                Sections = BuildSections(snapshot)
            };
        }

        public Dictionary<string, JToken> BuildSections(OrderSnapshot snapshot)
        {
            return new Dictionary<string, JToken>
            {
                [SectionOrderCore] = BuildOrderCoreSection(snapshot),
                [SectionPickupCells] = BuildPickupCellsSection(snapshot),
                [SectionLoyaltyContext] = BuildLoyaltyContextSection(snapshot)
            };
        }

        /// <summary>
        /// Only the listed fields go into order.core, so snapshot fields such as IsIikoClosed and
        /// IikoClosedAtUtc are not written here.
        /// </summary>
        private static JObject BuildOrderCoreSection(OrderSnapshot snapshot)
        {
            var orderCore = new
            {
                orderNumber = snapshot.OrderNumber,
                orderId = snapshot.OrderId,
                terminalGroupId = snapshot.TerminalGroupId,
                status = snapshot.Status,
                orderType = snapshot.OrderType,
                source = snapshot.Source,
                checkSum = snapshot.CheckSum,
                expectedDeliverTime = snapshot.ExpectedDeliverTime,
                kitchenOrderId = snapshot.KitchenOrderId,
                items = snapshot.Items ?? Array.Empty<OrderItemSnapshot>(),
                payments = snapshot.Payments ?? Array.Empty<OrderPaymentSnapshot>()
            };

            return JObject.FromObject(orderCore);
        }

        /// <summary>
        /// Each cell is reduced to four fields, and the list sits under "lockers". No cells gives
        /// {"lockers":[]}.
        /// </summary>
        private static JObject BuildPickupCellsSection(OrderSnapshot snapshot)
        {
            var lockers = (snapshot.PickupCells?.Cells ?? new List<OrderPlacementCell>())
                .Select(cell => new
                {
                    num = cell.Num,
                    cabinetNum = cell.CabinetNum,
                    locker = cell.Locker,
                    cell = cell.Cell
                })
                .ToList();

            var pickupCells = new
            {
                lockers
            };

            return JObject.FromObject(pickupCells);
        }

        /// <summary>
        /// Replacing a null context means the section always has both discountSum and bonusSum,
        /// carrying LoyaltyContextSnapshot's default values.
        /// </summary>
        private static JObject BuildLoyaltyContextSection(OrderSnapshot snapshot)
        {
            var loyalty = snapshot.LoyaltyContext ?? new LoyaltyContextSnapshot();

            var section = new
            {
                discountSum = loyalty.DiscountSum,
                bonusSum = loyalty.BonusSum
            };

            return JObject.FromObject(section);
        }
    }
}
