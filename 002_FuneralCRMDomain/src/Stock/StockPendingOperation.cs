/*
 * Pending stock changes: Set replaces the quantity, and Move adds a signed delta.
 */
namespace FuneralCRM.Domain.Stock;

public abstract record StockPendingOperation
{
    public sealed record Set(int Quantity) : StockPendingOperation;

    public sealed record Move(int Delta) : StockPendingOperation;
}
