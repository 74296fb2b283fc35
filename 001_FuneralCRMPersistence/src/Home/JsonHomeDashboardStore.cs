/*
 * Reads and writes each account's home feed snapshot through LocalFiles, one file per account,
 * named from the hashed user id plus .home.json.
 */
using FuneralCRM.Application.Home;
using FuneralCRM.Domain.Home;

namespace FuneralCRM.Persistence.Home;

/// <summary>Each account's last home feed as one JSON file, written whole.</summary>
public sealed class JsonHomeDashboardStore(string root) : IHomeDashboardStore
{
    /// <summary>
    /// Without a usable file, the feed holds two empty lists and a default third value, so callers
    /// never get null.
    /// </summary>
    public async Task<HomeDashboardSnapshot> LoadAsync(string userId, CancellationToken cancellationToken)
        => await LocalFiles.ReadJsonAsync<HomeDashboardSnapshot>(LocalFiles.UserFile(root, userId, ".home.json"), cancellationToken).ConfigureAwait(false)
           ?? new HomeDashboardSnapshot([], [], default);

    public Task SaveAsync(string userId, HomeDashboardSnapshot snapshot, CancellationToken cancellationToken)
        => LocalFiles.WriteJsonAsync(LocalFiles.UserFile(root, userId, ".home.json"), snapshot, cancellationToken);
}
