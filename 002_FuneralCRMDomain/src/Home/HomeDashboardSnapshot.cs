/*
 * Builds the home dashboard's data by filtering tasks and stock into short, sorted lists, which
 * the snapshot record carries with its sync time.
 */
namespace FuneralCRM.Domain.Home;

using FuneralCRM.Domain.Tasks;

public sealed record HomeDashboardSnapshot(
    IReadOnlyList<HomeTask> ActiveTasks,
    IReadOnlyList<HomeStockItem> StockShortages,
    DateTimeOffset SynchronizedAtUtc);

public static class HomeDashboardProjection
{
    /// <summary>
    /// Keeps active tasks only. Dated tasks come first, earliest due first, because false sorts
    /// before true. Undated tasks go last. Ties go to the higher Id, and at most ten are returned.
    /// </summary>
    public static IReadOnlyList<HomeTask> ActiveTasks(IEnumerable<HomeTask> tasks) =>
        tasks
            .Where(task => TaskStatuses.IsActive(task.Status))
            .OrderBy(task => task.DueAt is null)
            .ThenBy(task => task.DueAt)
            .ThenByDescending(task => task.Id)
            .Take(10)
            .ToArray();

    /// <summary>
    /// Keeps items at zero or below that are not restock-blocked, with the most negative quantity
    /// first. Ties sort by name, ignoring case in the current culture. At most three are returned.
    /// </summary>
    public static IReadOnlyList<HomeStockItem> StockShortages(IEnumerable<HomeStockItem> stock) =>
        stock
            .Where(item => item.Quantity <= 0 && !item.RestockBlocked)
            .OrderBy(item => item.Quantity)
            .ThenBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase)
            .Take(3)
            .ToArray();
}
