/*
 * Loads a user's directory snapshot by preferring a remote download and falling back to a per-user
 * local store. LoadAsync reads the stored snapshot first and then downloads. A download with data
 * is saved and returned as Remote. An empty download returns the stored snapshot if one exists.
 * Any failure other than cancellation by the caller returns the stored snapshot, or an empty one,
 * with a message. CachedAsync only reads the store.
 */
using FuneralCRM.Application.Authentication;
using FuneralCRM.Domain.Directories;

namespace FuneralCRM.Application.Directories;

public sealed record DirectoryView(
    DirectorySnapshot Snapshot,
    DirectoryDataSource Source,
    string? ErrorMessage);

public sealed class DirectoryCoordinator
{
    private IDirectoryRemoteSource remote;
    private IDirectoryStore store;

    private readonly TimeProvider _timeProvider;

    public DirectoryCoordinator(
        IDirectoryRemoteSource remote,
        IDirectoryStore store,
        TimeProvider? timeProvider = null)
    {
        this.remote = remote;
        this.store = store;

        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public async Task<DirectoryView> LoadAsync(
        AuthSession session,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);

        // The store is read before the try so the fallback paths have it; an exception thrown here
        // is not caught and reaches the caller.
        DirectorySnapshot? cached =
            await store.LoadAsync(
                    session.UserId,
                    cancellationToken)
                .ConfigureAwait(false);

        try
        {
            DirectorySnapshot snapshot =
                await remote.DownloadAsync(
                        session,
                        cancellationToken)
                    .ConfigureAwait(false);

            // Guard against access-loss interpreted as empty result
            if (snapshot.Clients.Count == 0 &&
                snapshot.Deceased.Count == 0 &&
                cached != null)
            {
                // The stored snapshot is neither overwritten nor flagged with an error message in
                // this case.
                return new(
                    cached,
                    DirectoryDataSource.LocalCache,
                    null);
            }

            // Saving happens only after the empty check, so an empty download never replaces
            // existing data. If nothing is stored, the empty snapshot is saved and returned as
            // Remote. A save failure falls into the general catch.
            await store.SaveAsync(
                    session.UserId,
                    snapshot,
                    cancellationToken)
                .ConfigureAwait(false);

            return new(
                snapshot,
                DirectoryDataSource.Remote,
                null);
        }
        catch (OperationCanceledException)
            when (cancellationToken.IsCancellationRequested)
        {
            // Only cancellation requested through this token is rethrown. Any other
            // OperationCanceledException is treated as a load failure.
            throw;
        }
        catch (Exception)
        {
            return cached is not null
                ? new(
                    cached,
                    DirectoryDataSource.LocalCache,
                    "Нет связи. Показан сохранённый справочник.")
                : new(
                    new(
                        [],
                        [],
                        _timeProvider.GetUtcNow()),
                    DirectoryDataSource.Empty,
                    "Не удалось загрузить справочник.");
        }
    }

    public Task<DirectorySnapshot?> CachedAsync(
        AuthSession session,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);

        return store.LoadAsync(
            session.UserId,
            cancellationToken);
    }
}
