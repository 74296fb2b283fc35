/*
 * Computes the stock corrections needed when an order that already moved stock has its items
 * changed. Lines turns either stored order items or cart items into OrderLine values. Reconcile
 * sums both sides per product and returns signed deltas, ReconcileReason picks a label by sign,
 * and EditMoveKey builds a key from the order, edit and product ids.
 */
using System.Globalization;
using FuneralCRM.Domain.Cart;

namespace FuneralCRM.Domain.Orders;

public sealed record OrderLine(long ProductId, double Quantity);
public sealed record StockReconcileMove(long ProductId, int Delta);

/// <summary>Rules for editing an order that already has stock movements.</summary>
public static class OrderEditRules
{
    /// <summary>
    /// The ids are formatted with the invariant culture, so the same ids always give the same key
    /// whatever the locale.
    /// </summary>
    public static string EditMoveKey(long orderId, long editId, long productId) =>
        $"order-{orderId.ToString(CultureInfo.InvariantCulture)}-edit-{editId.ToString(CultureInfo.InvariantCulture)}-product-{productId.ToString(CultureInfo.InvariantCulture)}";

    /// <summary>
    /// Only CONFIRMED and DONE qualify, after trimming and ignoring case. Null gives false.
    /// </summary>
    public static bool NeedsStockReconcile(string? status)
    {
        var normalized = status?.Trim().ToUpperInvariant();
        return normalized is "CONFIRMED" or "DONE";
    }

    public static IReadOnlyList<OrderLine> Lines(IEnumerable<OrderItemRecord> items) =>
        items.Select(item => new OrderLine(item.ProductId, item.Quantity)).ToArray();

    public static IReadOnlyList<OrderLine> Lines(IEnumerable<CartItem> items) =>
        items.Select(item => new OrderLine(item.ProductId, item.Quantity)).ToArray();

    /// <summary>
    /// Delta is written minus needed, so a positive value returns stock and a negative one writes
    /// more off. For example, product 5 at quantity 3 before and 1 after gives +2, and a product
    /// only in the new lines gives minus its quantity. Moves are ordered by product id, and zero
    /// deltas are dropped.
    /// </summary>
    public static IReadOnlyList<StockReconcileMove> Reconcile(IEnumerable<OrderLine> before, IEnumerable<OrderLine> after)
    {
        var written = Aggregate(before);
        var needed = Aggregate(after);
        return written.Keys.Union(needed.Keys)
            .OrderBy(productId => productId)
            .Select(productId => new StockReconcileMove(
                productId,
                written.GetValueOrDefault(productId) - needed.GetValueOrDefault(productId)))
            .Where(move => move.Delta != 0)
            .ToArray();
    }

    public static string ReconcileReason(int delta) =>
        delta > 0 ? "Возврат на склад по правке заказа" : "Дополнительное списание по правке заказа";

    /// <summary>
    /// Lines with a non-positive product id, or whose quantity rounds to 0, are skipped. Repeated
    /// products are summed into one entry.
    /// </summary>
    private static Dictionary<long, int> Aggregate(IEnumerable<OrderLine> lines)
    {
        var result = new Dictionary<long, int>();
        foreach (var line in lines)
        {
            if (line.ProductId <= 0) continue;
            var quantity = OrderWorkflowRules.RoundQuantity(line.Quantity);
            if (quantity == 0) continue;
            result[line.ProductId] = result.GetValueOrDefault(line.ProductId) + quantity;
        }
        return result;
    }
}
