/*
 * Supplies the orders list for one user from a per-user store and a remote source. A fresh
 * download is saved and returned as received. When the download fails, the stored snapshot is
 * returned instead, or an empty one if nothing is stored. Stored snapshots always have their phone
 * and financial visibility flags recomputed from the session and the current permission grants
 * before they are handed out.
 */
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Security;
using FuneralCRM.Domain.Orders;
using FuneralCRM.Domain.Security;

namespace FuneralCRM.Application.Orders;

/// <summary>
/// Source tells whether Snapshot came from the server, the local cache or is an empty placeholder;
/// ErrorMessage is set only on the two fallback paths.
/// </summary>
public sealed record OrdersLoadResult(OrdersSnapshot Snapshot, OrdersDataSource Source, string? ErrorMessage = null);

/// <summary>
/// Loading for the orders list: the cached snapshot (it may be null on a fresh install),
/// then remote — persisted before being returned, falling back to the stale local cache
/// when the download fails.
/// </summary>
public sealed class OrdersCoordinator
{
    private IOrdersRemoteSource _remote;
    private IOrdersStore _store;
    /// <summary>
    /// Optional. Without it, visibility is computed with PermissionGrants.None and the refresh
    /// after a download is skipped.
    /// </summary>
    private PermissionGrantsProvider? _grants;
    private readonly TimeProvider _timeProvider;

    public OrdersCoordinator(
        IOrdersRemoteSource remote,
        IOrdersStore store,
        TimeProvider? timeProvider = null,
        PermissionGrantsProvider? grants = null)
    {
        _remote = remote;
        _store = store;
        _grants = grants;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public async Task<OrdersSnapshot?> CachedAsync(
        AuthSession session,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        OrdersSnapshot? snapshot = await _store.LoadAsync(session.UserId, cancellationToken).ConfigureAwait(false);
        return snapshot is null ? null : await ApplyGrantsAsync(session, snapshot, cancellationToken).ConfigureAwait(false);
    }

    public async Task<OrdersLoadResult> LoadAsync(
        AuthSession session,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        // Read before the download so the fallback copy is already in hand if anything in the try
        // block fails.
        OrdersSnapshot? cached = await _store.LoadAsync(session.UserId, cancellationToken).ConfigureAwait(false);
        try
        {
            OrdersSnapshot snapshot = await _remote
                .DownloadAsync(session, cancellationToken)
                .ConfigureAwait(false);
            // A failure while saving also lands in the catch below, so the caller then gets the
            // cached data even though the download itself succeeded.
            await _store.SaveAsync(session.UserId, snapshot, cancellationToken).ConfigureAwait(false);
            await RefreshGrantsAsync(session, cancellationToken).ConfigureAwait(false);
            return new OrdersLoadResult(snapshot, OrdersDataSource.Remote);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            if (cached is null)
            {
                // With nothing cached, the caller gets an empty list and map, stamped with the
                // current time.
                return new OrdersLoadResult(
                    new OrdersSnapshot([], new Dictionary<long, long>(), null, false, false, _timeProvider.GetUtcNow()),
                    OrdersDataSource.Empty,
                    "Не удалось загрузить заказы.");
            }
            return new OrdersLoadResult(
                await ApplyGrantsAsync(session, cached, cancellationToken).ConfigureAwait(false),
                OrdersDataSource.LocalCache,
                "Нет связи. Показаны сохранённые заказы.");
        }
    }

    /// <summary>
    /// Called only for its effect on the provider: the returned grants are discarded, and any
    /// non-cancellation error is ignored so a grants failure cannot fail a successful download.
    /// </summary>
    private async Task RefreshGrantsAsync(AuthSession session, CancellationToken cancellationToken)
    {
        if (_grants is null) return;
        try
        {
            await _grants.CurrentAsync(session, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Changes only the two visibility flags, on a copy made with the with expression. Phone
    /// visibility also depends on session.Perms, while financial visibility uses only the role and
    /// the grants.
    /// </summary>
    private async Task<OrdersSnapshot> ApplyGrantsAsync(
        AuthSession session,
        OrdersSnapshot snapshot,
        CancellationToken cancellationToken)
    {
        PermissionGrants grants = _grants is null
            ? PermissionGrants.None
            : await _grants.CurrentAsync(session, cancellationToken).ConfigureAwait(false);
        return snapshot with
        {
            CanSeePhone = AccessPolicy.CanSeePhone(session.Role, grants, session.Perms),
            CanSeeFinancials = AccessPolicy.CanSeeFinancials(session.Role, grants),
        };
    }
}
