/*
 * Fronts catalog editing: drafts, saved copies and stored commands come from the journal, while
 * current server rows come from the wire. List methods filter out families that
 * CoreCatalogWriteSchema does not mark headless-supported, and the other methods reject them with
 * RequireHeadless. Reads go through Local, and journal changes go through Active, which wraps
 * Local in Guard on both sides. Results are projected using the snapshot's CanSeeFinancial flag.
 * ReadbackAsync checks an applied command's server row against the journal's floor to decide
 * whether the write can be confirmed.
 */
using System.Collections.Concurrent;

namespace FuneralCRM.Application.CoreApi;

public sealed class CoreCatalogController
{
    private CoreApiSession session;
    private ICoreCatalogJournal journal;
    private ICoreCatalogWire wire;
    public CoreCatalogController(CoreApiSession session, ICoreCatalogJournal journal, ICoreCatalogWire wire) { this.session = session; this.journal = journal; this.wire = wire; }
    /// <summary>
    /// Journal lookups are keyed by the snapshot's user id paired with its tenant id.
    /// </summary>
    private static CoreDataScope Scope(CoreSnapshot s) => new(s.Credentials.User.Id, s.TenantId);
    /// <summary>
    /// The session is checked on both sides of the wire check, so a session that fails while the
    /// wire validates is still caught before the caller continues.
    /// </summary>
    private async Task Guard(CoreSnapshot s, CancellationToken ct) { await session.ValidateAsync(s, ct); await wire.ValidateAsync(s, ct); await session.ValidateAsync(s, ct); }
    /// <summary>
    /// Runs the operation under a token that cancels when either the caller's token or the
    /// snapshot's Lifetime does. The session is validated before and after, so a result is returned
    /// only if the session still validates once the operation has finished.
    /// </summary>
    private async Task<T> Local<T>(CoreSnapshot s, Func<CancellationToken, Task<T>> operation, CancellationToken ct)
    {
        await session.ValidateAsync(s, ct);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, s.Lifetime);
        var result = await operation(linked.Token);
        await session.ValidateAsync(s, ct);
        return result;
    }
    /// <summary>
    /// Guard runs before and after Local, so the wire and session are confirmed both before a
    /// journal change and after it. A failure in the second Guard throws even though the journal
    /// call has already completed.
    /// </summary>
    private async Task<T> Active<T>(CoreSnapshot s, Func<CancellationToken, Task<T>> operation, CancellationToken ct)
    { await Guard(s, ct); var result = await Local(s, operation, ct); await Guard(s, ct); return result; }
    /// <summary>
    /// Drafts of unsupported families are dropped here rather than rejected.
    /// </summary>
    public async Task<IReadOnlyList<CoreCatalogDraftView>> DiscoverAsync(CoreSnapshot s, CancellationToken ct = default) => (await Local(s, t => journal.DraftsAsync(Scope(s), t), ct)).Where(d => CoreCatalogWriteSchema.HeadlessSupported(d.Original.Family)).Select(d => d.Project(CoreCatalogWriteSchema.CanSeeFinancial(s))).ToArray();
    public async Task<IReadOnlyList<CoreCatalogCopyView>> CopiesAsync(CoreSnapshot s, CancellationToken ct = default) => (await Local(s, t => journal.CopiesAsync(Scope(s), t), ct)).Where(c => CoreCatalogWriteSchema.HeadlessSupported(c.Draft.Original.Family)).Select(c => new CoreCatalogCopyView(c.Id, c.Reason, c.CreatedAt, c.CommandId, c.Draft.Project(CoreCatalogWriteSchema.CanSeeFinancial(s)))).ToArray();
    public async Task<CoreCatalogDraftView> OpenAsync(CoreSnapshot s, CoreCatalogFamily family, string? id, CancellationToken ct = default)
    {
        CoreCatalogWriteSchema.RequireHeadless(family);
        // An existing draft for the same family and id is returned as it is, without passing
        // through Active, so opening a record twice does not create a second draft.
        // SingleOrDefault throws if the journal holds more than one match.
        if (id is not null) { var existing = (await DiscoverAsync(s, ct)).SingleOrDefault(d => d.Original.Family == family && d.Original.Id == id); if (existing is not null) return existing; }
        // The ?? throw applies only to the wire branch. A null id starts a fresh basis from the
        // write plan, while a given id with no server row fails with 404.
        CoreCatalogBasis? basis = id is null ? CoreCatalogWritePlan.New(s, family, null) : await wire.ReadAsync(s, family, id, ct) ?? throw new CoreApiException("catalog_record_missing", 404);
        return (await Active(s, t => journal.CreateAsync(s, basis, t), ct)).Project(CoreCatalogWriteSchema.CanSeeFinancial(s));
    }
    public async Task<CoreCatalogDraftView> SaveAsync(CoreSnapshot s, CoreCatalogFamily family, string? id, long revision, CoreCatalogRawForm edits, CancellationToken ct = default)
    { CoreCatalogWriteSchema.RequireHeadless(family); return (await Active(s, t => journal.SaveAsync(s, family, id, revision, edits, t), ct)).Project(CoreCatalogWriteSchema.CanSeeFinancial(s)); }
    public async Task<CoreCatalogDraftView> RebindAsync(CoreSnapshot s, CoreCatalogFamily family, string id, long revision, bool reload = false, CancellationToken ct = default)
    {
        CoreCatalogWriteSchema.RequireHeadless(family);
        // Rebinding needs a draft that is already in the journal; this method never creates one.
        var existing = (await Local(s, t => journal.DraftsAsync(Scope(s), t), ct)).SingleOrDefault(d => d.Original.Family == family && d.Original.Id == id) ?? throw new CoreApiException("draft_missing");
        // Version 0 marks a draft that has never reached the server, so there is no row to read or
        // reload. Such a draft is bound through BindNewAsync instead.
        if (existing.Original.Version == 0)
        {
            if (reload) throw new CoreApiException("catalog_new_draft_has_no_record");
            return (await Active(s, t => journal.BindNewAsync(s, family, id, revision, t), ct)).Project(CoreCatalogWriteSchema.CanSeeFinancial(s));
        }
        var basis = await wire.ReadAsync(s, family, id, ct) ?? throw new CoreApiException("catalog_record_missing", 404);
        // The reload flag chooses ReloadAsync over BindAsync against the freshly read server row;
        // both receive the caller's revision.
        return (await Active(s, t => reload ? journal.ReloadAsync(s, basis, revision, t) : journal.BindAsync(s, basis, revision, t), ct)).Project(CoreCatalogWriteSchema.CanSeeFinancial(s));
    }
    public async Task<CoreCatalogDraftView> RestoreArchivedAsync(CoreSnapshot s, string archiveCommandId, CancellationToken ct = default)
    { var command = (await Local(s, t => journal.CommandsAsync(Scope(s), t), ct)).SingleOrDefault(c => c.Command.CommandId == archiveCommandId) ?? throw new CoreApiException("catalog_archive_proof_required"); CoreCatalogWriteSchema.RequireHeadless(command.Command.Family); return (await Active(s, t => journal.CreateRestoreAsync(s, archiveCommandId, t), ct)).Project(CoreCatalogWriteSchema.CanSeeFinancial(s)); }
    public Task<CoreCatalogStoredCommand> FreezeAsync(CoreSnapshot s, CoreCatalogFamily family, string id, long revision, string commandId, CoreCatalogOperation operation, CancellationToken ct = default, decimal? initialQuantity = null)
    { CoreCatalogWriteSchema.RequireHeadless(family); return Active(s, t => journal.FreezeAsync(s, family, id, revision, commandId, operation, t, initialQuantity), ct); }
    public async Task<CoreCatalogDraftView> ReopenAsync(CoreSnapshot s, CoreCatalogFamily family, string id, long revision, string commandId, CancellationToken ct = default)
    { CoreCatalogWriteSchema.RequireHeadless(family); return (await Active(s, t => journal.ReopenAsync(s, family, id, revision, commandId, t), ct)).Project(CoreCatalogWriteSchema.CanSeeFinancial(s)); }
    public async Task<CoreCatalogCopyView> ArchiveAsync(CoreSnapshot s, CoreCatalogFamily family, string id, long revision, CancellationToken ct = default)
    { CoreCatalogWriteSchema.RequireHeadless(family); var copy = await Active(s, t => journal.ArchiveAsync(Scope(s), family, id, revision, t), ct); return new(copy.Id, copy.Reason, copy.CreatedAt, copy.CommandId, copy.Draft.Project(CoreCatalogWriteSchema.CanSeeFinancial(s))); }
    /// <summary>
    /// Without an explicit family, restore binding defaults to Categories.
    /// </summary>
    public Task<CoreCatalogDraftView> BindRestoreAsync(CoreSnapshot s, string id, long revision, CancellationToken ct = default) => BindRestoreAsync(s, CoreCatalogFamily.Categories, id, revision, ct);
    public async Task<CoreCatalogDraftView> BindRestoreAsync(CoreSnapshot s, CoreCatalogFamily family, string id, long revision, CancellationToken ct = default)
    { CoreCatalogWriteSchema.RequireHeadless(family); return (await Active(s, t => journal.BindRestoreAsync(s, family, id, revision, t), ct)).Project(CoreCatalogWriteSchema.CanSeeFinancial(s)); }
    public async Task<CoreCatalogDraftView> RestoreCopyAsync(CoreSnapshot s, string copyId, CancellationToken ct = default)
    {
        var copy = (await Local(s, t => journal.CopiesAsync(Scope(s), t), ct)).SingleOrDefault(c => c.Id == copyId) ?? throw new CoreApiException("draft_missing");
        CoreCatalogWriteSchema.RequireHeadless(copy.Draft.Original.Family);
        // The server is skipped when the draft came from an archive or was never saved (Version
        // 0). Otherwise the current row, which may be null here without an error, becomes the
        // basis.
        var basis = copy.Draft.RestoreFromArchive is not null || copy.Draft.Original.Version == 0 ? null : await wire.ReadAsync(s, copy.Draft.Original.Family, copy.Draft.Original.Id, ct);
        return (await Active(s, t => journal.RestoreCopyAsync(s, basis, copyId, t), ct)).Project(CoreCatalogWriteSchema.CanSeeFinancial(s));
    }
    public async Task<CoreCatalogReadback> ReadbackAsync(CoreSnapshot s, string commandId, CancellationToken ct = default)
    {
        var applied = await Local(s, t => journal.CommandsAsync(Scope(s), t), ct);
        // Only a command in Applied state counts; a matching id in any other state raises
        // catalog_applied_receipt_required.
        var receipt = applied.SingleOrDefault(c => c.Command.CommandId == commandId && c.State == CoreCatalogStoredState.Applied) ?? throw new CoreApiException("catalog_applied_receipt_required");
        CoreCatalogWriteSchema.RequireHeadless(receipt.Command.Family);
        var publicReceipt = new CoreCatalogReceiptView(receipt.Command.CommandId, receipt.Command.Family, receipt.Command.EntityId, receipt.Command.Operation, receipt.State, receipt.Proof);
        // The local revision is captured before any server read. If it differs after the row and
        // floor have been read, the journal changed in between, so the result is Unavailable.
        var revision = journal.LocalRevision(Scope(s));
        try
        {
            await Guard(s, ct);
            var row = await wire.ReadAsync(s, receipt.Command.Family, receipt.Command.EntityId, ct);
            await Guard(s, ct);
            var floor = await Local(s, t => journal.FloorAsync(Scope(s), receipt.Command.Family, receipt.Command.EntityId, t), ct);
            await Guard(s, ct);
            if (revision != journal.LocalRevision(Scope(s))) return new(publicReceipt, CoreCatalogReadbackState.Unavailable);
            // A missing row confirms archiving only for record families whose floor is marked
            // archived; any other missing row gives Unavailable.
            if (row is null) return new(publicReceipt, CoreCatalogWriteSchema.IsRecord(receipt.Command.Family) && floor.Archived == true ? CoreCatalogReadbackState.ArchivedConfirmed : CoreCatalogReadbackState.Unavailable);
            // With floor version 5, a row at version 4 is stale. A record row at version 5 that is
            // not archived contradicts an archived floor. Both give Unavailable, while a row at 5
            // that agrees with the floor, or a row at 6, is Current.
            if (row.Version < floor.Version || (CoreCatalogWriteSchema.IsRecord(row.Family) && row.Version == floor.Version && floor.Archived == true && !row.Archived)) return new(publicReceipt, CoreCatalogReadbackState.Unavailable);
            return new(publicReceipt, CoreCatalogReadbackState.Current, new CoreCatalogReadbackRecord(row.Family, row.Id, row.Version, row.Archived, row.Project(CoreCatalogWriteSchema.CanSeeFinancial(s))));
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { await session.ValidateAsync(s, ct); return new(publicReceipt, CoreCatalogReadbackState.Unavailable); }
    }
}
