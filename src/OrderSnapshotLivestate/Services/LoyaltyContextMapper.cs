/*
 * Builds the loyalty block of an order snapshot from an order. Map sums the non-rounding applied
 * discounts into the discount total, takes the bonus total from ResolveBonusSum, and logs at debug
 * level when both totals are zero. A null order yields zeros rather than an exception, because
 * both helpers guard it with the null-conditional operator.
 */
using System.Linq;
using Plugin.App.OrderSnapshotLivestate.Interfaces;
using Plugin.App.OrderSnapshotLivestate.Models;
using Resto.Front.Api.Data.Orders;
using Serilog;

namespace Plugin.App.OrderSnapshotLivestate.Services;

/// <summary>
/// Маппит контекст лояльности заказа в корневой блок snapshot'а.
/// Источник значений — <see cref="IOrder"/>.
/// </summary>
public sealed class LoyaltyContextMapper : ILoyaltyContextMapper
{
    private readonly ILogger _logger;

    public LoyaltyContextMapper(ILogger logger)
    {
        _logger = logger;
    }

    public LoyaltyContextSnapshot Map(IOrder order)
    {
        var discountSum = ResolveDiscountSum(order);
        var bonusSum = ResolveBonusSum(order);

        if (discountSum == 0m && bonusSum == 0m)
        {
            _logger.Debug(
                "LoyaltyContextMapper: для заказа {OrderId} нет данных лояльности, передаются нули",
                order?.Id);
        }

        return new LoyaltyContextSnapshot { DiscountSum = discountSum, BonusSum = bonusSum };
    }

    private static decimal ResolveDiscountSum(IOrder order)
    {
        if (order?.AppliedDiscounts == null || order.AppliedDiscounts.Count == 0)
        {
            return 0m;
        }

        // Rounding entries are excluded, so discounts of 50 and 30 plus a rounding entry of 0.4
        // give 80.
        return order.AppliedDiscounts
                    .Where(discount => !discount.IsRounding)
                    .Sum(discount => discount.DiscountSum);
    }

    private decimal ResolveBonusSum(IOrder order)
    {
        if (order?.IikoCard51Info != null)
        {
            _logger.Debug(
                "LoyaltyContextMapper: у заказа {OrderId} есть IikoCard51Info, но источник bonusSum ещё не согласован — возвращается 0",
                order.Id);
        }

        // Zero is returned whatever the order holds; IikoCard51Info only changes what is logged.
        return 0m;
    }
}
