/*
 * Converts an order's items from the Resto Front API interfaces into plain snapshot objects.
 * MapItems walks the order's root items and MapOrderItem sends each one, by runtime type, to the
 * product or compound builder. Both builders fill their modifier lists through the same static
 * helpers for assigned, available simple and available group modifiers. Items of any other type
 * map to null and are dropped, so the result can be shorter than the order's item list. Missing
 * collections become empty lists, while missing references such as product, guest or kitchen leave
 * the matching fields null.
 */
using Plugin.App.OrderSnapshotLivestate.Models;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Plugin.App.OrderSnapshotLivestate.Services
{
    /// <summary>
    /// Мапперы IOrderItem → OrderItemSnapshot (boundary-изоляция) + compound/модификаторы/комментарии.
    /// </summary>
    public sealed class OrderItemsMapper
    {
        /// <summary>
        /// Only MapOrderItem uses the logger, to report an item type it cannot map.
        /// </summary>
        private readonly Serilog.ILogger _logger;

        public OrderItemsMapper(Serilog.ILogger logger)
        {
            _logger = logger;
        }

        public IList<OrderItemSnapshot> MapItems(IOrder order)
        {
            // A null order, null Items or an empty list all return a new empty list, so callers
            // never receive null.
            if (order?.Items == null || order.Items.Count == 0)
            {
                return new List<OrderItemSnapshot>();
            }

            // Nulls from unsupported item types are filtered out and the remaining items keep
            // their order; for example, three items with one unknown type give two snapshots.
            return order.Items
                .Select(MapOrderItem)
                .Where(item => item != null)
                .ToList();
        }

        public OrderItemSnapshot MapOrderItem(IOrderRootItem item)
        {
            // Cases are tested top to bottom, so an object implementing both interfaces is mapped
            // as a product.
            switch (item)
            {
                case IOrderProductItem productItem:
                    return MapProductItem(productItem);
                case IOrderCompoundItem compoundItem:
                    return MapCompoundItem(compoundItem);
                default:
                    // A null item also lands here, because type patterns never match null; the
                    // logged type is then null and the item is dropped by MapItems.
                    _logger.Debug("OrderItemsMapper: неподдерживаемый тип позиции {Type}", item?.GetType().FullName);
                    return null;
            }
        }

        private OrderItemSnapshot MapProductItem(IOrderProductItem item)
        {
            // Course and Status are stored as enum text through ToString. Sum comes from
            // ResultSum, and Comment holds only the comment text, which is null when the item has
            // no comment.
            var snapshot = new OrderItemSnapshot
            {
                ItemId = item.Id,
                Kind = "product",
                ProductId = item.Product?.Id,
                Name = item.Product?.Name,
                ProductCustomName = item.ProductCustomName,
                Amount = item.Amount,
                Price = item.Price,
                Cost = item.Cost,
                Sum = item.ResultSum,
                Comment = item.Comment?.Comment,
                Course = item.Course.ToString(),
                Size = item.Size?.Name,
                Status = item.Status.ToString(),
                Deleted = item.Deleted,
                GuestId = item.Guest?.Id,
                GuestName = item.Guest?.Name,
                KitchenId = item.Kitchen?.Id,
                KitchenName = item.Kitchen?.Name,
                TerminalGroupId = item.Kitchen?.TerminalsGroup?.Id,
                Modifiers = MapAssignedModifiers(item.AssignedModifiers),
                AvailableSimpleModifiers = MapAvailableSimpleModifiers(item.AvailableSimpleModifiers),
                AvailableGroupModifiers = MapAvailableGroupModifiers(item.AvailableGroupModifiers)
            };

            return snapshot;
        }

        private OrderItemSnapshot MapCompoundItem(IOrderCompoundItem item)
        {
            // Unlike a product item, a compound item gets no product, price, cost or sum at the
            // top level; those values live on its components. The Compound object is always
            // created, but its template fields are null when Template is null.
            var snapshot = new OrderItemSnapshot
            {
                ItemId = item.Id,
                Kind = "compound",
                Amount = item.Amount,
                Comment = item.Comment?.Comment,
                Course = item.Course.ToString(),
                Size = item.Size?.Name,
                Status = item.Status.ToString(),
                Deleted = item.Deleted,
                GuestId = item.Guest?.Id,
                GuestName = item.Guest?.Name,
                KitchenId = item.Kitchen?.Id,
                KitchenName = item.Kitchen?.Name,
                TerminalGroupId = item.Kitchen?.TerminalsGroup?.Id,
                Compound = new CompoundItemSnapshot
                {
                    TemplateId = item.Template?.Id,
                    TemplateName = item.Template?.Name,
                    AllowProductsCombining = item.Template?.AllowProductsCombining,
                    TemplateScale = item.Template?.Scale?.Name,
                    PrimaryComponent = MapCompoundComponent(item.PrimaryComponent),
                    SecondaryComponent = item.SecondaryComponent != null
                        ? MapCompoundComponent(item.SecondaryComponent)
                        : null,
                    CommonModifiers = MapAssignedModifiers(item.CommonModifiers),
                    AvailableCommonSimpleModifiers = MapAvailableSimpleModifiers(item.AvailableCommonSimpleModifiers),
                    AvailableCommonGroupModifiers = MapAvailableGroupModifiers(item.AvailableCommonGroupModifiers),
                    AvailableComponentSimpleModifiers = MapAvailableSimpleModifiers(item.AvailableComponentSimpleModifiers),
                    AvailableComponentGroupModifiers = MapAvailableGroupModifiers(item.AvailableComponentGroupModifiers)
                }
            };

            return snapshot;
        }

        /// <summary>
        /// Returns null for a missing component, so PrimaryComponent in the snapshot may be null as
        /// well.
        /// </summary>
        private CompoundComponentSnapshot MapCompoundComponent(IOrderCompoundItemComponent component)
        {
            if (component == null)
            {
                return null;
            }

            // Component modifiers go through the same assigned-modifier mapping as item and common
            // modifiers.
            return new CompoundComponentSnapshot
            {
                ComponentId = component.Id,
                ProductId = component.Product?.Id,
                Name = component.Product?.Name,
                ProductCustomName = component.ProductCustomName,
                Price = component.Price,
                Cost = component.Cost,
                Sum = component.ResultSum,
                TaxPercent = component.TaxPercent,
                Modifiers = MapAssignedModifiers(component.Modifiers)
            };
        }

        private static IList<OrderModifierSnapshot> MapAssignedModifiers(IReadOnlyList<IOrderModifierItem> modifiers)
        {
            // Null and empty inputs both give a new empty list, so snapshot modifier lists are
            // never null.
            if (modifiers == null || modifiers.Count == 0)
            {
                return new List<OrderModifierSnapshot>();
            }

            // Each modifier maps one to one, and deleted modifiers are kept with their Deleted
            // flag rather than filtered out.
            return modifiers.Select(MapAssignedModifier).ToList();
        }

        private static OrderModifierSnapshot MapAssignedModifier(IOrderModifierItem modifier)
        {
            // Kitchen is read once and reused for both the kitchen id and its terminal group id;
            // either id is null when that link is missing.
            var kitchen = modifier.Kitchen;
            var snapshot = new OrderModifierSnapshot
            {
                ModifierId = modifier.Id,
                KitchenId = kitchen?.Id,
                TerminalGroupId = kitchen?.TerminalsGroup?.Id,
                ProductId = modifier.Product?.Id,
                Name = modifier.Product?.Name,
                ProductGroupId = modifier.ProductGroup?.Id,
                ProductGroupName = modifier.ProductGroup?.Name,
                Amount = modifier.Amount,
                PayableAmount = modifier.PayableAmount,
                Price = modifier.Price,
                Cost = modifier.Cost,
                Sum = modifier.ResultSum,
                Deleted = modifier.Deleted
            };
            return snapshot;
        }

        /// <summary>
        /// Describes the simple modifiers the item allows, with their amount limits, rather than
        /// the ones already assigned.
        /// </summary>
        private static IList<AvailableSimpleModifierSnapshot> MapAvailableSimpleModifiers(
            IReadOnlyList<IFixedSimpleModifier> modifiers)
        {
            if (modifiers == null || modifiers.Count == 0)
            {
                return new List<AvailableSimpleModifierSnapshot>();
            }

            // This method group binds to the IFixedSimpleModifier overload, because the element
            // type is IFixedSimpleModifier.
            return modifiers.Select(MapAvailableSimpleModifier).ToList();
        }

        private static AvailableSimpleModifierSnapshot MapAvailableSimpleModifier(IFixedSimpleModifier modifier)
        {
            return new AvailableSimpleModifierSnapshot
            {
                ProductId = modifier.Product?.Id,
                Name = modifier.Product?.Name,
                MinimumAmount = modifier.MinimumAmount,
                MaximumAmount = modifier.MaximumAmount,
                DefaultAmount = modifier.DefaultAmount,
                FreeOfChargeAmount = modifier.FreeOfChargeAmount,
                AmountIndependentOfParentAmount = modifier.AmountIndependentOfParentAmount
            };
        }

        /// <summary>
        /// Null and empty inputs give an empty list, the same as the other collection helpers.
        /// </summary>
        private static IList<AvailableGroupModifierSnapshot> MapAvailableGroupModifiers(
            IReadOnlyList<IFixedGroupModifier> modifiers)
        {
            if (modifiers == null || modifiers.Count == 0)
            {
                return new List<AvailableGroupModifierSnapshot>();
            }

            return modifiers.Select(MapAvailableGroupModifier).ToList();
        }

        private static AvailableGroupModifierSnapshot MapAvailableGroupModifier(IFixedGroupModifier modifier)
        {
            // A null ProductGroup leaves its id and name null, while the amount limits are still
            // copied.
            var snapshot = new AvailableGroupModifierSnapshot
            {
                ProductGroupId = modifier.ProductGroup?.Id,
                ProductGroupName = modifier.ProductGroup?.Name,
                MinimumAmount = modifier.MinimumAmount,
                MaximumAmount = modifier.MaximumAmount,
                Items = modifier.Items?.Select(child => MapAvailableSimpleModifier(child)).ToList()
                        ?? new List<AvailableSimpleModifierSnapshot>()
            };
            return snapshot;
        }

        /// <summary>
        /// Copies the same fields as the IFixedSimpleModifier overload, so consumers cannot tell
        /// from the snapshot alone whether an entry came from a group.
        /// </summary>
        private static AvailableSimpleModifierSnapshot MapAvailableSimpleModifier(IFixedChildModifier child)
        {
            return new AvailableSimpleModifierSnapshot
            {
                ProductId = child.Product?.Id,
                Name = child.Product?.Name,
                MinimumAmount = child.MinimumAmount,
                MaximumAmount = child.MaximumAmount,
                DefaultAmount = child.DefaultAmount,
                FreeOfChargeAmount = child.FreeOfChargeAmount,
                AmountIndependentOfParentAmount = child.AmountIndependentOfParentAmount
            };
        }
    }
}
