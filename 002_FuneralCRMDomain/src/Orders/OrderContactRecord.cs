/*
 * Immutable record of one contact person linked to an order by OrderId.
 */
namespace FuneralCRM.Domain.Orders;

public sealed record OrderContactRecord(
    long Id,
    long OrderId,
    string Name,
    string Phone,
    string? Relation,
    string? PhoneMasked = null);
