/*
 * Immutable record of one order line: whole-number price and cost, fractional quantity, optional
 * details.
 */
namespace FuneralCRM.Domain.Orders;

public sealed record OrderItemRecord(
    long Id,
    long OrderId,
    long ProductId,
    string Name,
    long UnitPrice,
    long UnitCost,
    double Quantity,
    string? Unit = null,
    string? CoverUri = null,
    string? Note = null);
