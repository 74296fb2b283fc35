/*
 * Three catalog contracts: a source that reads a details snapshot, a journal that keeps drafts,
 * frozen commands and draft copies per data scope, and a wire that validates, sends and reads
 * back. Drafts are created from a basis, then saved and bound by family, id and revision, then
 * frozen into a stored command under a command id. Each later command step takes the expected
 * command and returns the next one. The JsonElement that SendAsync returns fits SettleAsync's
 * response parameter.
 */
using System.Text.Json;

namespace FuneralCRM.Application.CoreApi;

public interface ICoreCatalogDetailsSource
{
    Task<CoreCatalogDetailsSnapshot> ReadAsync(CoreSnapshot session, CancellationToken ct);
}

public interface ICoreCatalogJournal
{
    /// <summary>
    /// The only synchronous member; it takes just the scope, with no family or id.
    /// </summary>
    long LocalRevision(CoreDataScope scope);
    Task<IReadOnlyList<CoreCatalogStoredDraft>> DraftsAsync(
        CoreDataScope scope,
        CancellationToken ct = default);
    Task<IReadOnlyList<CoreCatalogStoredCommand>> CommandsAsync(
        CoreDataScope scope,
        CancellationToken ct = default);
    Task<IReadOnlyList<CoreCatalogDraftCopy>> CopiesAsync(
        CoreDataScope scope,
        CancellationToken ct = default);
    Task<CoreCatalogReadFloor> FloorAsync(
        CoreDataScope scope,
        CoreCatalogFamily family,
        string id,
        CancellationToken ct = default);
    Task<CoreCatalogStoredDraft> CreateAsync(
        CoreSnapshot current,
        CoreCatalogBasis original,
        CancellationToken ct = default);
    Task<CoreCatalogStoredDraft> SaveAsync(
        CoreSnapshot current,
        CoreCatalogFamily family,
        string id,
        long revision,
        CoreCatalogRawForm edits,
        CancellationToken ct = default);
    Task<CoreCatalogStoredDraft> BindNewAsync(
        CoreSnapshot current,
        CoreCatalogFamily family,
        string id,
        long revision,
        CancellationToken ct = default);
    Task<CoreCatalogStoredDraft> BindAsync(
        CoreSnapshot current,
        CoreCatalogBasis fresh,
        long revision,
        CancellationToken ct = default);
    Task<CoreCatalogStoredDraft> CreateRestoreAsync(
        CoreSnapshot current,
        string archiveCommandId,
        CancellationToken ct = default);
    /// <summary>
    /// One of two overloads: this one names the draft by id alone, while the next also takes the
    /// family.
    /// </summary>
    Task<CoreCatalogStoredDraft> BindRestoreAsync(
        CoreSnapshot current,
        string id,
        long revision,
        CancellationToken ct = default);
    Task<CoreCatalogStoredDraft> BindRestoreAsync(
        CoreSnapshot current,
        CoreCatalogFamily family,
        string id,
        long revision,
        CancellationToken ct = default);
    /// <summary>
    /// initialQuantity comes after the defaulted token, so a positional call must pass a token
    /// first, as in FreezeAsync(s, f, id, 3, cmd, op, ct, 1m); otherwise it is passed by name.
    /// </summary>
    Task<CoreCatalogStoredCommand> FreezeAsync(
        CoreSnapshot current,
        CoreCatalogFamily family,
        string id,
        long revision,
        string commandId,
        CoreCatalogOperation operation,
        CancellationToken ct = default,
        decimal? initialQuantity = null);
    Task<CoreCatalogStoredCommand> BeginAttemptAsync(
        CoreCatalogStoredCommand expected,
        CancellationToken ct = default);
    Task<CoreCatalogStoredCommand> ConflictAsync(
        CoreCatalogStoredCommand expected,
        CancellationToken ct = default);
    Task<CoreCatalogStoredCommand> RequestCancelAsync(
        CoreCatalogStoredCommand expected,
        CancellationToken ct = default);
    /// <summary>
    /// normalResponse defaults to false, so a call that leaves it out settles with the flag off.
    /// </summary>
    Task<CoreCatalogStoredCommand> SettleAsync(
        CoreCatalogStoredCommand expected,
        JsonElement response,
        bool normalResponse = false,
        CancellationToken ct = default);
    Task<CoreCatalogStoredDraft> ReopenAsync(
        CoreSnapshot current,
        CoreCatalogFamily family,
        string id,
        long revision,
        string commandId,
        CancellationToken ct = default);
    Task<CoreCatalogDraftCopy> ArchiveAsync(
        CoreDataScope scope,
        CoreCatalogFamily family,
        string id,
        long revision,
        CancellationToken ct = default);
    Task<CoreCatalogStoredDraft> ReloadAsync(
        CoreSnapshot current,
        CoreCatalogBasis fresh,
        long revision,
        CancellationToken ct = default);
    Task<CoreCatalogStoredDraft> RestoreCopyAsync(
        CoreSnapshot current,
        CoreCatalogBasis fresh,
        string copyId,
        CancellationToken ct = default);
}

public interface ICoreCatalogWire
{
    Task ValidateAsync(CoreSnapshot snapshot, CancellationToken ct);
    Task<JsonElement> SendAsync(
        CoreSnapshot snapshot,
        CoreCatalogStoredCommand command,
        string? recovery,
        CancellationToken ct);
    /// <summary>
    /// The result may be null, so a caller must handle a record the wire cannot read back before
    /// passing the basis on as the fresh argument of bind, reload or restore-copy.
    /// </summary>
    Task<CoreCatalogBasis?> ReadAsync(
        CoreSnapshot snapshot,
        CoreCatalogFamily family,
        string id,
        CancellationToken ct);
}
