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
    /// Reads one snapshot-bound result and keeps it in the store under the session's permission
    /// stamp. When the read fails for any reason but the session's own authority (no connection, a
    /// server error), the copy stored under the same rights is returned instead; without one the
    /// failure stands. A cancellation requested by the caller surfaces as that caller's own
    /// OperationCanceledException.
    /// </summary>
    public async Task<T> RefreshAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var snapshot = await _session.SnapshotAsync(ct);
        var scope = new CoreDataScope(snapshot.Credentials.User.Id, snapshot.TenantId ?? throw new CoreApiException("service_unavailable"));
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, snapshot.Lifetime);
        T result;
        try
        {
            result = await _read(snapshot, linked.Token);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw new OperationCanceledException(ct);
        }
        catch (Exception error) when (error is not OperationCanceledException and not CoreApiException { Status: 401 or 403 })
        {
            var cached = await _store.ReadAsync(scope, _collection, snapshot.PermissionStamp, linked.Token);
            if (cached is null) throw;
            await _session.ValidateAsync(snapshot, ct);
            return cached;
        }
        // A result finished after the caller cancelled is discarded rather than returned.
        if (ct.IsCancellationRequested) throw new OperationCanceledException(ct);
        await _session.ValidateAsync(snapshot, ct);
        await _store.WriteAsync(scope, _collection, snapshot.PermissionStamp, result, linked.Token);
        return result;
    }
}
