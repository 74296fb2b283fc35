namespace FuneralCRM.Application.Dashboard;

using FuneralCRM.Application.Authentication;
using FuneralCRM.Domain.Dashboard;

/// <summary>
/// Reads sold items for the given order ids in one call.
/// </summary>
public interface IOrderItemsRemoteSource
{
    Task<IReadOnlyList<SoldItem>> DownloadAsync(
        AuthSession session,
        IReadOnlyList<long> orderIds,
        CancellationToken cancellationToken);
}

/// <summary>
/// Snapshot-scoped SQLite cache. Stale rows are binary-diffed away when a
/// new snapshot is saved; "sold" is replaced wholesale each refresh.
/// </summary>
public interface IOrderItemsStore
{
    /// <summary>
    /// Loads this user's cached sold items.
    /// </summary>
    Task<IReadOnlyList<SoldItem>> LoadAsync(string userId, CancellationToken cancellationToken);
    /// <summary>
    /// Saving replaces the cached items wholesale for this user.
    /// </summary>
    Task SaveAsync(string userId, IReadOnlyList<SoldItem> items, CancellationToken cancellationToken);
}
