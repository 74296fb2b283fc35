/*
 * Validates and parses stock quantities bounded to plus or minus 100,000, builds the text keys for
 * stock moves, and folds pending operations into the quantity to show.
 */
using System.Globalization;

namespace FuneralCRM.Domain.Stock;

public static class StockRules
{
    public const int MaxQuantity = 100_000;

    /// <summary>
    /// Invariant digits keep keys stable across cultures; for example, order 7 and item 3 give
    /// "order-7-item-3".
    /// </summary>
    public static string OrderMoveKey(long orderId, long orderItemId)
        => "order-" + orderId.ToString(CultureInfo.InvariantCulture)
           + "-item-" + orderItemId.ToString(CultureInfo.InvariantCulture);

    public static string ManualMoveKey(long moveId)
        => "manual-" + moveId.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Zero is rejected as a move delta but allowed as a quantity.
    /// </summary>
    public static bool IsValidDelta(int delta)
        => delta != 0 && delta >= -MaxQuantity && delta <= MaxQuantity;

    public static bool IsValidQuantity(int quantity)
        => quantity >= -MaxQuantity && quantity <= MaxQuantity;

    public static int? ParseQuantity(string? text)
    {
        // The Unicode minus sign becomes an ASCII hyphen. Only a leading sign is allowed, so group
        // separators or decimals give null, as do out-of-range values.
        var trimmed = (text ?? string.Empty).Trim().Replace('−', '-');
        if (trimmed.Length == 0) return null;
        if (!int.TryParse(trimmed, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var value))
            return null;
        return IsValidQuantity(value) ? value : null;
    }

    /// <summary>
    /// Operations apply in sequence. Example: remote 5 with Move +2, Set 10, Move -3 gives 7,
    /// because Set discards everything before it.
    /// </summary>
    public static int Effective(int remote, IEnumerable<StockPendingOperation> pending)
        => pending.Aggregate(remote, (current, operation) => operation switch
        {
            StockPendingOperation.Set set => set.Quantity,
            StockPendingOperation.Move move => current + move.Delta,
            _ => current,
        });
}
