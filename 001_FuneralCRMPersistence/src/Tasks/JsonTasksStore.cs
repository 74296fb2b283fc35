/*
 * Reads and writes each account's tasks snapshot through LocalFiles, one file per account, named
 * from the hashed user id plus .tasks.json.
 */
using FuneralCRM.Application.Tasks;
using FuneralCRM.Domain.Tasks;

namespace FuneralCRM.Persistence.Tasks;

/// <summary>Each account's last task list (with the staff) as one JSON file, written whole.</summary>
public sealed class JsonTasksStore(string root) : ITasksStore
{
    /// <summary>
    /// A missing or unparsable file gives an empty collection and a default second value, never
    /// null.
    /// </summary>
    public async Task<TasksSnapshot> LoadAsync(string userId, CancellationToken cancellationToken)
        => await LocalFiles.ReadJsonAsync<TasksSnapshot>(LocalFiles.UserFile(root, userId, ".tasks.json"), cancellationToken).ConfigureAwait(false)
           ?? new TasksSnapshot([], default);

    public Task SaveAsync(string userId, TasksSnapshot snapshot, CancellationToken cancellationToken)
        => LocalFiles.WriteJsonAsync(LocalFiles.UserFile(root, userId, ".tasks.json"), snapshot, cancellationToken);
}
