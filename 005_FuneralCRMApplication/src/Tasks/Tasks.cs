/*
 * Declares a remote source that downloads a TasksSnapshot for an AuthSession, and a store that
 * loads and saves one per user id.
 */
namespace FuneralCRM.Application.Tasks;

using FuneralCRM.Application.Authentication;
using FuneralCRM.Domain.Tasks;

public interface ITasksRemoteSource
{
    Task<TasksSnapshot> DownloadAsync(AuthSession session, CancellationToken cancellationToken);
}

public interface ITasksStore
{
    Task<TasksSnapshot> LoadAsync(string userId, CancellationToken cancellationToken);
    Task SaveAsync(string userId, TasksSnapshot snapshot, CancellationToken cancellationToken);
}

public enum TasksDataSource
{
    Empty,
    LocalCache,
    Remote
}
