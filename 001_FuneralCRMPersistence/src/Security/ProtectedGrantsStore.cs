/*
 * Stores every account's permission grants in one protected file that holds a map keyed by user
 * id. Reads and changes take the same one-slot semaphore. Each change reads the whole map, edits
 * it and writes it back, so saves for different users made through this instance cannot drop each
 * other's entries.
 */
using FuneralCRM.Application.Security;
using FuneralCRM.Domain.Security;
using FuneralCRM.Persistence.Authentication;

namespace FuneralCRM.Persistence.Security;

/// <summary>
/// Each account's last grants, kept in one protected file as a map from user id; every change
/// rewrites the file whole.
/// </summary>
public sealed class ProtectedGrantsStore(string path, ISessionDataProtector protector) : IGrantsStore
{
    private readonly SemaphoreSlim gate = new(1, 1);

    public async Task<PermissionGrants> LoadAsync(string userId, CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var all = await ReadAsync(cancellationToken).ConfigureAwait(false);
            // A user with no entry gets PermissionGrants.None rather than null.
            return all.TryGetValue(userId, out var grants) ? grants : PermissionGrants.None;
        }
        finally { gate.Release(); }
    }

    public Task SaveAsync(string userId, PermissionGrants grants, CancellationToken cancellationToken)
        => ChangeAsync(all => all[userId] = grants, cancellationToken);

    /// <summary>
    /// Removing a user who has no entry changes nothing, but the file is still rewritten.
    /// </summary>
    public Task ClearAsync(string userId, CancellationToken cancellationToken)
        => ChangeAsync(all => all.Remove(userId), cancellationToken);

    private async Task ChangeAsync(Action<Dictionary<string, PermissionGrants>> change, CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var all = await ReadAsync(cancellationToken).ConfigureAwait(false);
            change(all);
            await LocalFiles.WriteProtectedJsonAsync(path, all, protector, cancellationToken).ConfigureAwait(false);
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// A missing or damaged file becomes a fresh empty map with ordinal keys. A damaged file has
    /// already been deleted, so the next change writes a map holding only its own entry.
    /// </summary>
    private async Task<Dictionary<string, PermissionGrants>> ReadAsync(CancellationToken cancellationToken)
        => await LocalFiles.ReadProtectedJsonAsync<Dictionary<string, PermissionGrants>>(path, protector, cancellationToken).ConfigureAwait(false)
           ?? new Dictionary<string, PermissionGrants>(StringComparer.Ordinal);
}
