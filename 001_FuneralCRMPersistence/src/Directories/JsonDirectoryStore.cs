using FuneralCRM.Application.Directories;
using FuneralCRM.Domain.Directories;

namespace FuneralCRM.Persistence.Directories;

/// <summary>Each account's last clients and deceased directory as one JSON file; null when none is kept.</summary>
public sealed class JsonDirectoryStore(string root) : IDirectoryStore
{
    public Task<DirectorySnapshot?> LoadAsync(string userId, CancellationToken cancellationToken)
        => LocalFiles.ReadJsonAsync<DirectorySnapshot>(LocalFiles.UserFile(root, userId, ".directory.json"), cancellationToken);

    public Task SaveAsync(string userId, DirectorySnapshot snapshot, CancellationToken cancellationToken)
        => LocalFiles.WriteJsonAsync(LocalFiles.UserFile(root, userId, ".directory.json"), snapshot, cancellationToken);
}
