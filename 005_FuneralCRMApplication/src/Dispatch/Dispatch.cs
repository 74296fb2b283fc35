/*
 * Declares how request data moves: a remote source downloads a RequestsSnapshot for an
 * AuthSession, and a store loads and saves it by user id.
 */
namespace FuneralCRM.Application.Dispatch;

using FuneralCRM.Application.Authentication;
using FuneralCRM.Domain.Dispatch;

public interface IRequestsRemoteSource
{
    Task<RequestsSnapshot> DownloadAsync(AuthSession session, CancellationToken cancellationToken);
}

public interface IRequestsStore
{
    Task<RequestsSnapshot> LoadAsync(string userId, CancellationToken cancellationToken);
    Task SaveAsync(string userId, RequestsSnapshot snapshot, CancellationToken cancellationToken);
}

public enum RequestsDataSource
{
    Empty,
    LocalCache,
    Remote
}
