/*
 * Immutable records holding snapshots of order items, contacts, status changes and deletions; each
 * carries OrderId so it can be matched to its order.
 */
using System.Collections.Generic;

namespace FuneralCRM.Domain.Outbox;

public sealed record OrderItemPayload(
    long Id, long OrderId, long? ProductId, string Name, long UnitPrice, long UnitCost,
    double Qty, string Unit, string CoverUrl, string Note);
public sealed record OrderContactPayload(
    long Id, long OrderId, string Name, string Phone, string Relation, string Comment);
public sealed record OrderStatusPayload(long OrderId, string Status, long UpdatedAt);
/// <summary>
/// Carries the item ids alongside OrderId, so one payload names the item rows as well as the order.
/// </summary>
public sealed record OrderDeletePayload(
    long OrderId, IReadOnlyList<long> ItemIds, long UpdatedAt);
