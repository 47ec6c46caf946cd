/*
 * Writes log lines about a finished snapshot build and about the start of its publication. Both
 * methods return without logging for a null snapshot, and the build log counts missing nested
 * parts as zero.
 */
using Plugin.App.OrderSnapshotLivestate.Models;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.OrderSnapshotLivestate.Services
{
    /// <summary>
    /// Диагностика снапшота заказа и его ключей в livestate-order.
    /// </summary>
    public static class OrderSnapshotDiagnostics
    {
        public static void LogBuildCompleted(
            Serilog.ILogger logger,
            OrderSnapshot snapshot,
            bool hasKitchenOrder)
        {
            if (snapshot == null)
            {
                return;
            }

            var pickupCellsCount = snapshot.PickupCells?.Cells?.Count ?? 0;
            // A fresh LoyaltyContextSnapshot stands in for a null context, so DiscountSum and
            // BonusSum log as 0.
            var loyalty = snapshot.LoyaltyContext ?? new LoyaltyContextSnapshot();
            // The key is the terminal group id and the order number joined by a colon, for example
            // "{guid}:42" for order 42. An empty terminal group id gives the placeholder text
            // instead.
            var alternativeKey = OrderSnapshotAlternativeKeyFormatter.TryFormat(
                    snapshot.TerminalGroupId,
                    snapshot.OrderNumber,
                    out var key)
                ? key
                : "(недоступен)";

            // HasKitchen comes from the caller's argument, not from KitchenOrderId, so the two are
            // logged independently.
            logger.Information(
                "OrderSnapshot: сборка завершена OrderId={OrderId}, OrderNumber={OrderNumber}, KitchenOrderId={KitchenOrderId}, TerminalGroupId={TerminalGroupId}, Status={Status}, HasKitchen={HasKitchen}, ItemsCount={ItemsCount}, PaymentsCount={PaymentsCount}, CellsCount={CellsCount}, DiscountSum={DiscountSum}, BonusSum={BonusSum}, AlternativeKey={AlternativeKey}, IsIikoClosed={IsIikoClosed}",
                snapshot.OrderId,
                snapshot.OrderNumber,
                snapshot.KitchenOrderId,
                snapshot.TerminalGroupId,
                snapshot.Status,
                hasKitchenOrder,
                snapshot.Items?.Count ?? 0,
                snapshot.Payments?.Count ?? 0,
                pickupCellsCount,
                loyalty.DiscountSum,
                loyalty.BonusSum,
                alternativeKey,
                snapshot.IsIikoClosed);
        }

        public static void LogPublishStart(
            Serilog.ILogger logger,
            OrderSnapshot snapshot,
            string correlationId)
        {
            if (snapshot == null)
            {
                return;
            }

            // Logged with the correlation id that the publisher also sends with its client calls,
            // so the log lines and the requests can be matched.
            logger.Debug(
                "OrderSnapshot: публикация секций OrderId={OrderId}, Status={Status}, correlationId={CorrelationId}",
                snapshot.OrderId,
                snapshot.Status,
                correlationId);
        }
    }
}
