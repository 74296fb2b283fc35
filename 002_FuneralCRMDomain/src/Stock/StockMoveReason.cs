namespace FuneralCRM.Domain.Stock;

/// <summary>
/// Origins of a stock movement, stored as an opaque type code.
/// </summary>
public static class StockMoveReason
{
    /// <summary>Manual balance edit.</summary>
    public const string Manual = "MANUAL";

    /// <summary>An order's items were confirmed.</summary>
    public const string OrderConfirm = "ORDER_CONFIRM";

    /// <summary>An order's items were changed by an edit.</summary>
    public const string OrderEdit = "ORDER_EDIT";
}
