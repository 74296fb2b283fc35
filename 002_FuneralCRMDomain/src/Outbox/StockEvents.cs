/*
 * Immutable records for a signed stock change keyed by MoveKey, or an absolute quantity.
 */
namespace FuneralCRM.Domain.Outbox;

public sealed record StockMovePayload(
    string MoveKey,
    long ProductId,
    int Delta,
    string Reason,
    long? OrderId,
    long CreatedAt);

/// <summary>
/// RestockBlocked defaults to null, so callers may leave it out.
/// </summary>
public sealed record StockSetPayload(
    long ProductId,
    int Quantity,
    long UpdatedAt,
    bool? RestockBlocked = null);
