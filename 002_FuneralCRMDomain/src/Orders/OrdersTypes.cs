/*
 * Holds order rows read from storage and narrows them for display. OrdersReadSnapshot keeps the
 * rows together with visibility flags and the fetch time. Select drops deleted orders, applies the
 * status filter, then the text search, then sorts. OrderReadItem derives its display date and
 * remaining balance from stored fields.
 */
namespace FuneralCRM.Domain.Orders;

public sealed record OrderReadItem(
    long Id, string ClientName, string ClientPhone, string Address, string DeceasedName,
    long? TotalPrice, long? Paid, string Status, DateTimeOffset CreatedAt,
    DateTimeOffset? FarewellAt, string ResponsibleName, int Version,
    string? Number = null, string? ClientId = null, string? DeceasedId = null,
    string? Cemetery = null,
    // Дата создания не известна. CreatedAt остаётся неизменной,
    // для показа используется DisplayCreatedAt (null).
    bool CreationDateMissing = false,
    // Дата погребения; null, если её не было, без подстановки CreatedAt.
    DateTimeOffset? BurialAt = null)
{
    /// <summary>
    /// Null when the creation date is flagged missing; CreatedAt stays set and still drives
    /// sorting.
    /// </summary>
    public DateTimeOffset? DisplayCreatedAt => CreationDateMissing ? null : CreatedAt;

    /// <summary>
    /// Nullable subtraction: total 5000 minus paid 2000 gives 3000, and either side null gives
    /// null.
    /// </summary>
    public long? Remaining => TotalPrice - Paid;
}

public sealed record OrdersReadSnapshot(
    IReadOnlyList<OrderReadItem> Orders, bool CanSeePhone,
    bool CanSeeFinancials, DateTimeOffset FetchedAt)
{
    /// Только фильтр и поиск.
    public IReadOnlyList<OrderReadItem> Select(OrdersFilter filter, string? query, DateTimeOffset now)
    {
        // A null query becomes empty, which disables text search.
        var q = (query ?? "").Trim();
        // A blank status counts as New. Any other filter is handled by the last branch: confirmed
        // orders whose farewell is on the same business date as now. Search applies only under
        // All. Results are newest first, with ties ordered by Id ascending.
        return Orders
            .Where(o => !OrderDetailsProjection.IsDeleted(o.Status))
            .Where(o => filter switch
            {
                OrdersFilter.All => true,
                OrdersFilter.New => string.IsNullOrWhiteSpace(o.Status) || o.Status.Equals("NEW", StringComparison.OrdinalIgnoreCase),
                OrdersFilter.Confirmed => o.Status?.Equals("CONFIRMED", StringComparison.OrdinalIgnoreCase) == true,
                _ => o.Status?.Equals("CONFIRMED", StringComparison.OrdinalIgnoreCase) == true
                     && o.FarewellAt is { } f && FuneralCRM.Domain.Time.BusinessTime.BusinessDate(f) == FuneralCRM.Domain.Time.BusinessTime.BusinessDate(now)
            })
            .Where(o => filter != OrdersFilter.All || q.Length == 0
                        || (o.ClientName ?? "").Contains(q, StringComparison.OrdinalIgnoreCase)
                        || (o.DeceasedName ?? "").Contains(q, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(o => o.CreatedAt).ThenBy(o => o.Id)
            .ToArray();
    }
}
