/*
 * Shapes order rows for the order list according to user role. The role sets the default and
 * offered filters. Apply drops deleted orders, keeps those matching the filter and, only under
 * All, applies a normalized name search. ForOfflinePrefetch separately picks the ids of confirmed
 * orders.
 */
using FuneralCRM.Domain.Security;
using FuneralCRM.Domain.Time;

namespace FuneralCRM.Domain.Orders;

public static class OrdersProjection
{
    public static OrdersFilter DefaultFilter(UserRole role) =>
        role is UserRole.Manager or UserRole.Worker ? OrdersFilter.Confirmed : OrdersFilter.Active;

    /// <summary>
    /// The result order is fixed: All (only for admins with hidden sections unlocked), New
    /// (managers and workers), then Active and Confirmed for every role.
    /// </summary>
    public static IReadOnlyList<OrdersFilter> AvailableFilters(UserRole role, bool hiddenSectionsUnlocked)
    {
        var filters = new List<OrdersFilter>();
        if (role == UserRole.Admin && hiddenSectionsUnlocked)
            filters.Add(OrdersFilter.All);
        if (role is UserRole.Manager or UserRole.Worker)
            filters.Add(OrdersFilter.New);
        filters.Add(OrdersFilter.Active);
        filters.Add(OrdersFilter.Confirmed);
        return filters;
    }

    public static IReadOnlyList<OrderListItem> Apply(
        IEnumerable<OrderListItem> orders,
        OrdersFilter filter,
        long? activeOrderId,
        string? searchQuery,
        DateTimeOffset now)
    {
        // Sorting comes before filtering, so the newest created order stays first. A filter value
        // not listed in the switch matches nothing.
        var selected = orders
            .OrderByDescending(order => order.CreatedAt)
            .Where(order => !OrderDetailsProjection.IsDeleted(order.Status))
            .Where(order => filter switch
            {
                OrdersFilter.All => true,
                OrdersFilter.New => IsNew(order),
                OrdersFilter.Confirmed => IsConfirmed(order),
                OrdersFilter.Active => IsManualActive(order, activeOrderId)
                    || IsConfirmedToday(order, now),
                _ => false
            });

        var query = Normalize(searchQuery);
        // The search applies only under All, and a query that normalizes to empty skips searching.
        if (filter == OrdersFilter.All && query.Length > 0)
        {
            selected = selected.Where(order =>
                Normalize(order.ClientName).Contains(query, StringComparison.Ordinal)
                || Normalize(order.DeceasedName).Contains(query, StringComparison.Ordinal));
        }

        return selected.ToArray();
    }

    /// <summary>
    /// A blank status counts as new, as does "NEW" in any casing or with surrounding spaces.
    /// </summary>
    private static bool IsNew(OrderListItem order) =>
        string.IsNullOrWhiteSpace(order.Status)
        || string.Equals(order.Status.Trim(), "NEW", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A null sequence yields an empty list. Orders are ranked by farewell time, or by creation
    /// time when no farewell is set.
    /// </summary>
    public static IReadOnlyList<long> ForOfflinePrefetch(IEnumerable<OrderListItem> orders) =>
        (orders ?? Array.Empty<OrderListItem>())
            .Where(order => !OrderDetailsProjection.IsDeleted(order.Status))
            .Where(IsConfirmed)
            .OrderByDescending(order => order.FarewellAt ?? order.CreatedAt)
            .Select(order => order.Id)
            .ToArray();

    private static bool IsConfirmed(OrderListItem order) =>
        string.Equals(order.Status, "CONFIRMED", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// With no active id the comparison is false, so no order is manually active. A DONE order
    /// never stays active.
    /// </summary>
    private static bool IsManualActive(OrderListItem order, long? activeOrderId) =>
        order.Id == activeOrderId
        && !string.Equals(order.Status, "DONE", StringComparison.OrdinalIgnoreCase);

    private static bool IsConfirmedToday(OrderListItem order, DateTimeOffset now) =>
        IsConfirmed(order)
        && order.FarewellAt.HasValue
        && BusinessTime.BusinessDate(order.FarewellAt.Value) == BusinessTime.BusinessDate(now);

    /// <summary>
    /// Keeps only letters and digits after lowercasing, so " Smith-Jones " becomes "smithjones" and
    /// null becomes empty.
    /// </summary>
    private static string Normalize(string? value) =>
        new(
            (value ?? string.Empty)
                .Trim()
                .ToLowerInvariant()
                .Where(character => char.IsLetterOrDigit(character))
                .ToArray());
}
