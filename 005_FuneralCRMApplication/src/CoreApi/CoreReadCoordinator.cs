namespace FuneralCRM.Application.CoreApi;

/// <summary>
/// A coordinated read boundary: one collection snapshot is read through the store and then
/// bound to a typed result under the session's data scope.
/// </summary>
public sealed class CoreReadCoordinator<T>
{
    private readonly CoreApiSession _session;
    private readonly ICoreSnapshotStore<T> _store;
    private readonly string _collection;
    private readonly Func<CoreSnapshot, CancellationToken, Task<T>> _read;

    public CoreReadCoordinator(
        CoreApiSession session,
        ICoreSnapshotStore<T> store,
        string collection,
        Func<CoreSnapshot, CancellationToken, Task<T>> read)
    {
        _session = session;
        _store = store;
        _collection = collection;
        _read = read;
    }

    /// <summary>
    /// Reads one snapshot-bound result. A cancellation requested by the caller surfaces as
    /// that caller's own OperationCanceledException.
    /// </summary>
    public async Task<T> RefreshAsync(CancellationToken ct = default)
    {
        // Cancellation is rechecked after every await, and each caught cancellation is rethrown
        // with the caller's token, so a cancel from the caller is never reported as a store or
        // session cancellation.
        ct.ThrowIfCancellationRequested();
        CoreSnapshot snapshot;
        try
        {
            snapshot = await _store.GetOrReadAsync(
                    _collection,
                    (s, innerCt) => _session.GetSnapshotAsync(s, _collection, innerCt),
                    ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw new OperationCanceledException(ct);
        }

        CoreDataScope scope;
        // Without a cancellable caller token, the scope wait listens only to the session's global
        // cancel and no linked source is created.
        using var joined = ct.CanBeCanceled
            ? CancellationTokenSource.CreateLinkedTokenSource(ct, _session.GlobalCancel)
            : null;
        try
        {
            scope = await _session.AcquireDataScopeAsync(joined?.Token ?? _session.GlobalCancel);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw new OperationCanceledException(ct);
        }

        using (scope)
        {
            if (ct.IsCancellationRequested)
            {
                throw new OperationCanceledException(ct);
            }

            T result;
            try
            {
                // The read callback gets the scope's own cancellation rather than the caller
                // token.
                result = await _read(snapshot, scope.ReadCancellation);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw new OperationCanceledException(ct);
            }

            // A result finished after the caller cancelled is discarded rather than returned.
            if (ct.IsCancellationRequested)
            {
                throw new OperationCanceledException(ct);
            }

            // The store is trimmed only after a successful read, while the scope is still held.
            _store.TrimTo(_store.Budget.MaxBytes);
            return result;
        }
    }
}
