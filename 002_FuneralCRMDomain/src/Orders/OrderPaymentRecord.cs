/*
 * Immutable record of one payment against an order, with a whole-number amount.
 */
namespace FuneralCRM.Domain.Orders;

public sealed record OrderPaymentRecord(
    long Id,
    long OrderId,
    long Amount,
    string Type,
    string? Note,
    DateTimeOffset CreatedAt);
