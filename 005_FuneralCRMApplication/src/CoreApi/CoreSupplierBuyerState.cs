/*
 * Keeps one paged list of supplier catalog items for a single bound snapshot, with all state
 * guarded by one lock. Bind attaches to a snapshot and hooks its Lifetime token so the list resets
 * when that snapshot ends; Clear and Dispose reset it directly. RefreshAsync restarts the list
 * with a normalized filter, while LoadMoreAsync appends the next page using the stored cursor.
 * Every load, clear and lifetime reset bumps an epoch counter, and a load commits its page or
 * error only if its ticket still matches that counter. The session is validated both before and
 * after the source read.
 */
namespace FuneralCRM.Application.CoreApi;

public sealed record CoreSupplierBuyerState(
    CoreSupplierBuyerFilter Filter,
    IReadOnlyList<CoreSupplierBuyerItem> Items,
    string? NextCursor,
    bool Busy,
    string? Error)
{
    public static CoreSupplierBuyerState Empty => new(
        new CoreSupplierBuyerFilter(string.Empty, null, null),
        Array.Empty<CoreSupplierBuyerItem>(),
        null,
        false,
        null);
}

public sealed class CoreSupplierBuyerController(ICoreSupplierBuyerSource source, CoreApiSession session) : IDisposable
{
    readonly object gate = new();
    /// <summary>
    /// Generation counter: each load takes the incremented value as its ticket, and any later load,
    /// Clear or lifetime reset makes earlier tickets stale.
    /// </summary>
    long epoch;
    CoreSnapshot? bound;
    CancellationTokenRegistration registration;
    CoreSupplierBuyerState state = CoreSupplierBuyerState.Empty;

    public CoreSupplierBuyerState State
    {
        get { lock (gate) return state; }
    }

    public void Bind(CoreSnapshot snapshot)
    {
        Clear();
        CoreSupplierBuyerParser.Require(snapshot);
        lock (gate)
        {
            bound = snapshot;
            // The ReferenceEquals check stops a late lifetime callback from an earlier snapshot
            // from wiping a newer binding made by a later Bind.
            registration = snapshot.Lifetime.Register(() =>
            {
                lock (gate)
                {
                    if (!ReferenceEquals(bound, snapshot)) return;
                    epoch++;
                    bound = null;
                    state = CoreSupplierBuyerState.Empty;
                }
            });
        }
    }

    public void Clear()
    {
        // Disposed outside the lock: disposing a registration waits for a running callback, and
        // that callback itself takes the gate.
        registration.Dispose();
        lock (gate)
        {
            epoch++;
            bound = null;
            state = CoreSupplierBuyerState.Empty;
        }
    }

    public Task RefreshAsync(CoreSupplierBuyerFilter filter, CancellationToken ct = default) =>
        LoadAsync(filter.Normalize(), false, ct);

    public Task LoadMoreAsync(CancellationToken ct = default) => LoadAsync(null, true, ct);

    async Task LoadAsync(CoreSupplierBuyerFilter? filter, bool append, CancellationToken ct)
    {
        CoreSnapshot snapshot;
        long ticket;
        string? after;
        CoreSupplierBuyerFilter selected;
        IReadOnlyList<CoreSupplierBuyerItem> old;
        lock (gate)
        {
            if (bound is not { } current) throw new CoreApiException("unauthorized");
            snapshot = current;
            // The bound check comes first, so LoadMoreAsync without a binding still throws. With a
            // binding it quietly does nothing while another load is busy or once the last page has
            // returned a null cursor.
            if (append && (state.Busy || state.NextCursor is null)) return;
            selected = filter ?? state.Filter;
            after = append ? state.NextCursor : null;
            old = append ? state.Items : Array.Empty<CoreSupplierBuyerItem>();
            // Taking a new ticket makes any load already in flight stale, so only the most recent
            // request can publish.
            ticket = ++epoch;
            state = new CoreSupplierBuyerState(selected, old, after, true, null);
        }

        try
        {
            await session.ValidateAsync(snapshot, ct);
            var page = await source.ReadAsync(snapshot, selected, after, ct);
            await session.ValidateAsync(snapshot, ct);
            lock (gate)
            {
                // Rejects the page if a newer load, Clear or lifetime reset happened meanwhile, or
                // if the bound snapshot's cache stamp or generation no longer match.
                if (ticket != epoch || bound is null || bound.CacheStamp != snapshot.CacheStamp || bound.Generation != snapshot.Generation)
                    throw new CoreApiException("stale_session");
                // Caps the accumulated list: for example, 990 loaded items plus a 20-item page
                // gives 1010, which fails instead of appending.
                if (old.Count + page.Items.Count > 1000)
                    throw new CoreApiException("supplier_catalog_page_limit");
                state = new CoreSupplierBuyerState(selected, Array.AsReadOnly(old.Concat(page.Items).ToArray()), page.NextCursor, false, null);
            }
        }
        catch (Exception ex)
        {
            lock (gate)
            {
                // Only the current load writes its failure. It drops the items and cursor, storing
                // the API code, "cancelled" or "read_failed".
                if (ticket == epoch)
                    state = new CoreSupplierBuyerState(
                        selected,
                        Array.Empty<CoreSupplierBuyerItem>(),
                        null,
                        false,
                        ex is CoreApiException api ? api.Code : ex is OperationCanceledException ? "cancelled" : "read_failed");
            }
            // The error is still rethrown after being recorded, so callers observe the failure as
            // well as the state.
            throw;
        }
    }

    public void Dispose() => Clear();
}
