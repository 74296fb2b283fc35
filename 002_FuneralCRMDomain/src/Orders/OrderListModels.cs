/*
 * Immutable data for the order list: one row per order, and a snapshot that bundles the rows with
 * paid amounts keyed by order id, the manually active order, visibility flags and the sync time.
 */
using FuneralCRM.Domain.Security;
using FuneralCRM.Domain.Time;

namespace FuneralCRM.Domain.Orders;

public sealed record OrderListItem(
    long Id,
    string ClientName,
    string ClientPhone,
    string Address,
    string DeceasedName,
    long TotalPrice,
    string Status,
    DateTimeOffset CreatedAt,
    DateTimeOffset? FarewellAt,
    string ResponsibleName,
    bool PendingUpload = false,
    long? ClientId = null,
    long AdditionalExpenses = 0,
    string? ClientPhoneMasked = null);

public sealed record OrdersSnapshot(
    IReadOnlyList<OrderListItem> Orders,
    IReadOnlyDictionary<long, long> PaidByOrderId,
    long? ActiveOrderId,
    bool CanSeePhone,
    bool CanSeeFinancials,
    DateTimeOffset SynchronizedAtUtc);
