/*
 * Declares the home dashboard's data seams: a remote source that fetches a HomeDashboardSnapshot
 * for an AuthSession, and a store that holds one per user id.
 */
namespace FuneralCRM.Application.Home;

using FuneralCRM.Application.Authentication;
using FuneralCRM.Domain.Home;

public interface IHomeDashboardRemoteSource
{
    Task<HomeDashboardSnapshot> DownloadAsync(AuthSession session, CancellationToken cancellationToken);
}

public interface IHomeDashboardStore
{
    Task<HomeDashboardSnapshot> LoadAsync(string userId, CancellationToken cancellationToken);
    Task SaveAsync(string userId, HomeDashboardSnapshot snapshot, CancellationToken cancellationToken);
}

public enum HomeDashboardSource
{
    Empty,
    LocalCache,
    Remote
}
