/*
 * Declares a remote source that downloads a DirectorySnapshot for an AuthSession, and a store that
 * keeps one snapshot per user id.
 */
using System.Security.Cryptography;
using FuneralCRM.Application.Authentication;
using FuneralCRM.Domain.Directories;

namespace FuneralCRM.Application.Directories;

public interface IDirectoryRemoteSource
{
    Task<DirectorySnapshot> DownloadAsync(AuthSession session, CancellationToken cancellationToken);
}

public interface IDirectoryStore
{
    /// <summary>
    /// Nullable, so callers must handle a user with no stored snapshot.
    /// </summary>
    Task<DirectorySnapshot?> LoadAsync(string userId, CancellationToken cancellationToken);
    Task SaveAsync(string userId, DirectorySnapshot snapshot, CancellationToken cancellationToken);
}

public enum DirectoryDataSource { Empty, LocalCache, Remote }
