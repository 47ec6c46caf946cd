/*
 * Sorts orders into three groups against the pickup config and filters sequences by them. Group A
 * is combined-delivery orders whose origin name matches a configured processing source. Group B is
 * combined-delivery orders with a blank origin, when that option is on. Group C is any
 * non-delivery order, when hall orders are enabled. A needs a non-blank origin, B a blank one, and
 * C a non-delivery order, so no order can belong to two groups. The filter methods return Where
 * directly rather than yielding, so their null checks run at call time while the predicates run on
 * each enumeration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Plugin.App.Models.Configs;

namespace Plugin.App.Extensions
{
    /// <summary>
    /// Методы расширения для фильтрации заказов по критериям ABC.
    /// </summary>
    public static class OrderFilterExtensions
    {
        /// <summary>
        /// Config is not copied: the predicate reads its current values each time the result is
        /// enumerated.
        /// </summary>
        public static IEnumerable<IOrder> FilterByAbcGroups(this IEnumerable<IOrder> orders, OrderPickupConfig config)
        {
            if (orders == null) throw new ArgumentNullException(nameof(orders));
            if (config == null) throw new ArgumentNullException(nameof(config));

            return orders.Where(order => order.MatchesAbcGroups(config));
        }

        /// <summary>
        /// Фильтры для отдельных групп (на случай, если понадобится сравнивать или логировать)
        /// </summary>
        public static IEnumerable<IOrder> FilterByGroupA(this IEnumerable<IOrder> orders, OrderPickupConfig config)
        {
            if (orders == null) throw new ArgumentNullException(nameof(orders));
            if (config == null) throw new ArgumentNullException(nameof(config));

            return orders.Where(order => order.MatchesGroupA(config));
        }

        public static IEnumerable<IOrder> FilterByGroupB(this IEnumerable<IOrder> orders, OrderPickupConfig config)
        {
            if (orders == null) throw new ArgumentNullException(nameof(orders));
            if (config == null) throw new ArgumentNullException(nameof(config));

            return orders.Where(order => order.MatchesGroupB(config));
        }

        public static IEnumerable<IOrder> FilterByGroupC(this IEnumerable<IOrder> orders, OrderPickupConfig config)
        {
            if (orders == null) throw new ArgumentNullException(nameof(orders));
            if (config == null) throw new ArgumentNullException(nameof(config));

            return orders.Where(order => order.MatchesGroupC(config));
        }

        // Проверки применяются только к заказам на доставку (IDeliveryOrder) — кухонные заказы такими не являются
        public static bool MatchesAbcGroups(this IOrder order, OrderPickupConfig config)
        {
            // Short-circuits on the first matching group; the order of the checks cannot change
            // the result because the groups are disjoint.
            return order.MatchesGroupA(config) || order.MatchesGroupB(config) || order.MatchesGroupC(config);
        }

        // Проверки применяются только к заказам на доставку (IDeliveryOrder) — кухонные заказы такими не являются.
        // Группа A: очереди из Processing Sources (как группы кухонных заказов).
        public static bool MatchesGroupA(this IOrder order, OrderPickupConfig config)
        {
            if (order is not IDeliveryOrder delivery)
                return false;

            // A null OrderType makes the null-conditional yield null, which is not
            // COMBINED_DELIVERY, so such orders are excluded.
            if (delivery.OrderType?.OrderServiceType != OrderServiceTypes.COMBINED_DELIVERY)
                return false;

            var originName = delivery.OriginName;

            // An absent or empty source list means no order can be in group A.
            if (config.ProcessingSources == null)
                return false;

            if (config.ProcessingSources.Count == 0)
                return false;

            // Blank origins are left to group B.
            if (string.IsNullOrWhiteSpace(originName))
                return false;

            // The comparison ignores case, so a source "web" matches an origin "Web".
            return config.ProcessingSources.Any(source => string.Equals(source, originName, StringComparison.OrdinalIgnoreCase));
        }

        // Проверки применяются только к заказам на доставку (IDeliveryOrder) — кухонные заказы такими не являются
        public static bool MatchesGroupB(this IOrder order, OrderPickupConfig config)
        {
            if (order is not IDeliveryOrder delivery)
                return false;

            if (delivery.OrderType?.OrderServiceType != OrderServiceTypes.COMBINED_DELIVERY)
                return false;

            // Unlike group A, group B does not consult the source list; this flag alone enables
            // it.
            if (!config.ProcessOrdersWithoutSource) 
                return false;

            // Null, "" and "   " all count as having no source.
            return string.IsNullOrWhiteSpace(delivery.OriginName);
        }

        public static bool MatchesGroupC(this IOrder order, OrderPickupConfig config)
        {
            // Checked before the type test, so with the flag off even non-delivery orders are
            // rejected.
            if (!config.ProcessHallOrders)
                return false;

            return order is not IDeliveryOrder;
        }
    }
}
