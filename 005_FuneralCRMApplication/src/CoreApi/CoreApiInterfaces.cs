using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace FuneralCRM.Application.CoreApi;

/// Backend-owned transport profile. The product passphrase bootstraps a
/// short-lived v1 token; it is never itself the Core (v2) bearer.
public interface ICoreCredentialStore
{
    /// <summary>
    /// Returns the stored transport profile; the product passphrase is never the v2 bearer, so a
    /// read value must not be sent as one.
    /// </summary>
    Task<CoreCredentials?> ReadAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Replaces the whole stored profile in one write.
    /// </summary>
    Task WriteAsync(CoreCredentials value, CancellationToken cancellationToken);
    /// <summary>
    /// Drops the stored profile; later reads must bootstrap again rather than reuse a cleared
    /// bearer.
    /// </summary>
    Task ClearAsync(CancellationToken cancellationToken);
}

/// Adapter seams for one profile-bound product-data epoch. Session id scopes
/// backend handles, endpoint identity scopes authority/pointers, and the
/// data generation plus permission stamp scope cache/pending writes.
public interface ICoreDirectoryTransport
{
    /// <summary>
    /// Checks that the snapshot's endpoint identity still owns authority before any write or
    /// recovery is sent under it.
    /// </summary>
    Task ValidateAuthorityAsync(CoreSnapshot snapshot, CancellationToken ct);
    /// Returns an additive backend acceptance/current-result envelope; future
    /// assignee-operation fields must not break the client.
    Task<JsonElement> WriteAsync(CoreSnapshot snapshot, CoreDirectoryIntent intent, CancellationToken ct);
    /// <summary>
    /// Asks the backend for the outcome of an intent whose earlier send has an unknown result;
    /// cancel set to true asks to withdraw it instead of learning its result.
    /// </summary>
    Task<JsonElement> RecoverAsync(CoreSnapshot snapshot, CoreDirectoryIntent intent, bool cancel, CancellationToken ct);
}
/// <summary>
/// An editor's unsaved state, flushed before a freeze or reopen so user edits are not lost behind a
/// frozen payload.
/// </summary>
public interface ICoreEditBuffer
{
    bool IsDirty { get; }
    Task FlushAsync();
}
public interface ICoreKnowledgeCommandStore
{
    /// <summary>
    /// Reads the single pending knowledge command for this scope.
    /// </summary>
    Task<CoreKnowledgeCommand> GetAsync(CoreDataScope scope, CancellationToken ct = default);
    /// <summary>
    /// Persists the proposed command, or returns one already prepared for the scope, so one scope
    /// never holds two commands.
    /// </summary>
    Task<CoreKnowledgeCommand> PrepareAsync(CoreDataScope scope, CoreKnowledgeCommand proposed, CancellationToken ct = default);
    /// <summary>
    /// Records an attempt before a send; false means the command id no longer matches and the send
    /// must not go out.
    /// </summary>
    Task<bool> BeginAttemptAsync(CoreDataScope scope, string commandId, CancellationToken ct = default);
    /// <summary>
    /// Removes the command only when its id still matches, so a newer command is not dropped.
    /// </summary>
    Task RemoveAsync(CoreDataScope scope, string commandId, CancellationToken ct = default);
}
public interface ICoreDirectoryDraftStore
{
    /// <summary>
    /// Lists the editable drafts of one data scope; frozen intents live in the intent store
    /// instead.
    /// </summary>
    Task<IReadOnlyList<CoreDirectoryDraft>> ListDraftsAsync(CoreDataScope scope, CancellationToken ct);
    /// <summary>
    /// Reads one domain's draft in this scope.
    /// </summary>
    Task<CoreDirectoryDraft> ReadDraftAsync(CoreDataScope scope, string domain, CancellationToken ct);
    /// Optimistic save of a user-authored draft in already-visible remote
    /// vocabulary. expectedRevision is the draft's current-or-new session
    /// revision; a mismatch throws CoreConflict. Never freezes.
    Task<CoreDirectoryDraft> SaveDraftAsync(CoreDirectoryDraft draft, long expectedRevision, CancellationToken ct);
    /// Durably atomically freeze user-authored draft+expected base into an idempotent intent.
    Task<CoreDirectoryIntent> FreezeAsync(CoreDataScope scope, string domain, long expectedRevision, bool canPhone, string timezone, CancellationToken ct);
    /// Explicit reopen of a pending/rejected intent: clears the frozen payload
    /// and restarts as an editable draft at the same commandId and the latest
    /// base revision, replacing (never atomically merging) the completed base.
    /// expectedRevision is required (lost update), the draft's own revision or —
    /// for a no-draft reopen — the intent's base revision.
    Task<CoreDirectoryDraft> ReopenAsync(CoreDataScope scope, string domain, string commandId, long expectedRevision, CancellationToken ct);
    /// Replace (never merge) completed remote base through Application.
    Task<CoreDirectoryDraft> ReplaceBaseAsync(CoreDirectoryDraft replacement, long expectedRevision, CancellationToken ct);
}
/// <summary>
/// Durable queue of frozen directory intents, keyed by command id within a scope.
/// </summary>
public interface ICoreDirectoryIntentStore
{
    /// <summary>
    /// Adds a frozen intent; the same command id must come back as the stored intent rather than a
    /// second entry.
    /// </summary>
    Task<CoreDirectoryIntent> EnqueueAsync(CoreDirectoryIntent intent, CancellationToken ct);
    Task<CoreDirectoryIntent> GetAsync(CoreDataScope scope, string commandId, CancellationToken ct);
    Task<IReadOnlyList<CoreDirectoryIntent>> ListAsync(CoreDataScope scope, CancellationToken ct);
    /// <summary>
    /// Replaces an intent only if the stored one still equals expected; false means another writer
    /// moved it first.
    /// </summary>
    Task<bool> CompareExchangeAsync(CoreDirectoryIntent expected, CoreDirectoryIntent replacement, CancellationToken ct);
}
public interface ICoreDirectoriesSource
{
    /// <summary>
    /// Reads directories for the snapshot's epoch; the result belongs only to that scope and
    /// permission stamp.
    /// </summary>
    Task<CoreDirectoriesSnapshot> ReadAsync(CoreSnapshot snapshot, CancellationToken ct);
}
public interface ICoreOrderDraftStore
{
    /// <summary>
    /// Copies a rejected order into a new draft under newOrderId, keyed by the rejected intent's
    /// command id.
    /// </summary>
    Task<CoreOrderDraft> CloneRejectedDraftAsync(
        CoreDataScope scope, string orderId, string commandId, string newOrderId, CancellationToken ct);
    /// Backend read/draft persistence vocabulary for one Session epoch.
    Task<IReadOnlyList<CoreOrderDraft>> ListDraftsAsync(CoreDataScope scope, CancellationToken ct);
    /// <summary>
    /// Reads one local draft in the scope.
    /// </summary>
    Task<CoreOrderDraft> ReadDraftAsync(CoreDataScope scope, string orderId, CancellationToken ct);
    /// Save an unfrozen local draft; expectedRevision is the draft's current
    /// revision, or 0 for first save.
    Task<CoreOrderDraft> SaveDraftAsync(CoreOrderDraft draft, long expectedRevision, CancellationToken ct);
    /// Durably remove the user draft and atomically create a pending order
    /// intent carrying the frozen product-domain payload. Phone is omitted by
    /// Core for ordinary Lead bearers; includePhone reveals it when a direct
    /// Phone-table grant already exists in the remote rows.
    Task<CoreOrderIntent> FreezeCheckoutAsync(CoreDataScope scope, string orderId,
        long expectedRevision, string commandId, CancellationToken ct, bool includePhone = false);
}
public interface ICoreOrderConfirmationObserver
{
    /// Called immediately before the first side-effecting confirm send. A durable
    /// implementation must publish Pending only after enough basis/attempt state is
    /// committed that process death cannot hide an unknown acceptance result.
    Task BeforeSendAsync(CoreSnapshot snapshot, CoreOrderIntent intent, CancellationToken ct);
    /// <summary>
    /// Called after the backend confirmed the intent, so durable Pending state can be settled.
    /// </summary>
    Task ConfirmedAsync(CoreSnapshot snapshot, CoreOrderIntent intent, CancellationToken ct);
}
public interface ICoreOpaqueIds
{
    /// <summary>
    /// Maps backend string ids of one kind to stable local long ids in this scope; repeated ids map
    /// to the same value.
    /// </summary>
    Task<IReadOnlyDictionary<string, long>> MapAsync(
        CoreDataScope scope, string kind, IEnumerable<string> ids, CancellationToken ct);
    /// <summary>
    /// Reverse of MapAsync for one local id within the same scope and kind.
    /// </summary>
    Task<string> ResolveAsync(CoreDataScope scope, string kind, long localId, CancellationToken ct);
}
public interface ICoreOrderIntentStore
{
    /// <summary>
    /// Adds a frozen order intent; a repeated command id returns the stored intent.
    /// </summary>
    Task<CoreOrderIntent> EnqueueAsync(CoreOrderIntent intent, CancellationToken ct);
    Task<CoreOrderIntent> GetAsync(CoreDataScope scope, string commandId, CancellationToken ct);
    Task<IReadOnlyList<CoreOrderIntent>> ListAsync(CoreDataScope scope, CancellationToken ct);
    /// <summary>
    /// Swaps the intent only if the stored value still equals expected, so concurrent senders
    /// cannot both advance it.
    /// </summary>
    Task<bool> CompareExchangeAsync(CoreOrderIntent expected, CoreOrderIntent replacement, CancellationToken ct);
}
public interface ICoreOrdersSource
{
    /// <summary>
    /// Reads the orders list for the snapshot's epoch.
    /// </summary>
    Task<CoreOrdersSnapshot> ReadAsync(CoreSnapshot session, CancellationToken ct);
}
public interface ICoreOrderDetailsSource
{
    /// <summary>
    /// Reads one order's details for the snapshot's epoch.
    /// </summary>
    Task<CoreOrderDetailsSnapshot> ReadAsync(CoreSnapshot session, string orderId, CancellationToken ct);
}
public interface ICorePdfRelayStore
{
    /// <summary>
    /// Reads the pending PDF relay job of the scope.
    /// </summary>
    Task<CorePdfRelayPending> ReadAsync(CoreDataScope scope, CancellationToken ct);
    /// <summary>
    /// Persists the proposed job, or returns the one already pending for the scope.
    /// </summary>
    Task<CorePdfRelayPending> PrepareAsync(CoreDataScope scope, CorePdfRelayPending proposed, CancellationToken ct);
    /// <summary>
    /// Applies update only while the store revision equals expectedStoreRevision, so stale callers
    /// cannot overwrite progress.
    /// </summary>
    Task<CorePdfRelayPending> UpdateAsync(CoreDataScope scope, string id, long expectedStoreRevision,
        Func<CorePdfRelayPending, CorePdfRelayPending> update, CancellationToken ct);
    /// <summary>
    /// Marks the first-revision conflict only if the stored job still equals expected.
    /// </summary>
    Task<bool> MarkFirstRevisionConflictAsync(CoreDataScope scope, CorePdfRelayPending expected, CancellationToken ct);
    /// <summary>
    /// Removes the job only when id, issue id, job id and store revision all still match.
    /// </summary>
    Task RemoveAsync(CoreDataScope scope, string id, string issueId, string jobId, long expectedStoreRevision, CancellationToken ct);
}
public interface ICorePdfRelayWire
{
    /// Reads now-visible authoritative revision; malformed/non-success fails closed as unknown.
    Task<int> RevisionAsync(CoreSnapshot s, string orderId, CancellationToken ct);
    /// <summary>
    /// Uploads the relay payload for the pending job.
    /// </summary>
    Task<JsonElement> UploadAsync(CoreSnapshot s, CorePdfRelayPending p, CancellationToken ct);
    /// <summary>
    /// Issues the document; the result counts as verified issue output.
    /// </summary>
    Task<JsonElement> IssueAsync(CoreSnapshot s, CorePdfRelayPending p, CancellationToken ct);
    /// Notification proof only. Neither absence nor a proof fetch/decode fault
    /// may suppress the verified issue result or make the issued output unknown.
    Task<JsonElement?> ProofAsync(CoreSnapshot s, CorePdfRelayPending p, CancellationToken ct);
}
public interface ICoreSnapshotStore<T>
{
    /// <summary>
    /// Reads a cached value only under the same permission stamp, so a rights change never surfaces
    /// rows written under older rights.
    /// </summary>
    Task<T> ReadAsync(CoreDataScope scope, string collection, string permissionStamp, CancellationToken ct);
    /// <summary>
    /// Writes the cached value tagged with the permission stamp it was read under.
    /// </summary>
    Task WriteAsync(CoreDataScope scope, string collection, string permissionStamp, T value, CancellationToken ct);
    /// <summary>
    /// Removes the collection only if its stamp still equals expectedStamp.
    /// </summary>
    Task RemoveAsync(CoreDataScope scope, string collection, string expectedStamp, CancellationToken ct);
}
public interface ICoreStockCommandStore
{
    /// <summary>
    /// One pending stock command per product within a scope.
    /// </summary>
    Task<CoreStockPendingCommand> GetAsync(CoreDataScope scope, string productId, CancellationToken ct = default);
    /// <summary>
    /// Lists all pending stock commands of the scope for replay.
    /// </summary>
    Task<IReadOnlyList<CoreStockPendingCommand>> AllAsync(CoreDataScope scope, CancellationToken ct = default);
    /// <summary>
    /// Persists the command before its body is sent, so a crash cannot lose an amount already in
    /// flight.
    /// </summary>
    Task SaveAsync(CoreDataScope scope, CoreStockPendingCommand command, CancellationToken ct = default);
    /// <summary>
    /// Removes only when the product's command id still matches.
    /// </summary>
    Task RemoveAsync(CoreDataScope scope, string productId, string commandId, CancellationToken ct = default);
}
/// Exact immutable canonical body supplied by a StockService; adapter/transport
/// passes it byte-for-byte and does not retry or invent a different amount.
public interface ICoreStockTransport
{
    /// <summary>
    /// Sends body unchanged; retrying with a rebuilt body could apply a different adjustment.
    /// </summary>
    Task<JsonElement> AdjustAsync(string productId, ReadOnlyMemory<byte> body, CancellationToken ct);
}
public interface ICoreTelegramConfigurationWire
{
    /// <summary>
    /// Reads the current bot configuration of the snapshot's epoch.
    /// </summary>
    Task<CoreTelegramConfiguration> ReadAsync(CoreSnapshot s, CancellationToken ct);
    /// <summary>
    /// Sends the exact staged bytes so a recovery request repeats the same save.
    /// </summary>
    Task<CoreTelegramConfiguration> SaveAsync(CoreSnapshot s, ReadOnlyMemory<byte> exactBody, CancellationToken ct);
    /// <summary>
    /// Reads the status of a previously sent configuration command by id.
    /// </summary>
    Task<JsonElement> CommandAsync(CoreSnapshot s, string id, CancellationToken ct);
}
public interface ICoreTelegramConfigurationStore
{
    /// <summary>
    /// Reads the pending configuration command of the scope.
    /// </summary>
    Task<CoreTelegramConfigurationPending> ReadAsync(CoreDataScope scope, CancellationToken ct);
    /// <summary>
    /// Stores the pending command before it is sent.
    /// </summary>
    Task WriteAsync(CoreDataScope scope, CoreTelegramConfigurationPending value, CancellationToken ct);
    /// <summary>
    /// Removes only the pending command with the matching id.
    /// </summary>
    Task RemoveAsync(CoreDataScope scope, string commandId, CancellationToken ct);
    /// Atomically increment and persist before each retry/recovery request.
    Task<bool> BeginAttemptAsync(CoreDataScope scope, string commandId, CancellationToken ct);
}
public interface ICoreSupplierBuyerSource
{
    /// Raw page and filter stay one error boundary; JsonException is used here only
    /// to name a bad cursor as a typed client fault before transport is called.
    Task<CoreSupplierBuyerPage> ReadAsync(CoreSnapshot snapshot, CoreSupplierBuyerFilter filter, string? after, CancellationToken ct);
}
public interface ICoreSupplierJournal
{
    /// <summary>
    /// Loads pending supplier state of the current snapshot.
    /// </summary>
    Task<CoreSupplierPending> LoadAsync(CoreSnapshot current, CancellationToken ct = default);
    /// <summary>
    /// Stages the submission durably before it is sent.
    /// </summary>
    Task<CoreSupplierPending> PrepareAsync(CoreSnapshot current, CoreSupplierSubmission command, CancellationToken ct = default);
    /// <summary>
    /// Records that the backend applied the submission, settling the staged entry.
    /// </summary>
    Task<CoreSupplierPending> AppliedAsync(CoreSnapshot current, CoreSupplierSubmission command, CancellationToken ct = default);
}
public interface ICoreTelegramStore
{
    /// <summary>
    /// Reads the notification journal of the scope.
    /// </summary>
    Task<CoreTelegramJournal> ReadAsync(CoreDataScope scope, CancellationToken ct);
    /// <summary>
    /// Applies update atomically to the stored journal and returns the stored result.
    /// </summary>
    Task<CoreTelegramJournal> UpdateAsync(CoreDataScope scope,
        Func<CoreTelegramJournal, CoreTelegramJournal> update, CancellationToken ct);
}
public interface ICoreTelegramTransport
{
    /// <summary>
    /// Reads what the backend supports before items are created or retried.
    /// </summary>
    Task<CoreTelegramCapabilities> CapabilitiesAsync(CoreSnapshot scope, CancellationToken ct);
    /// <summary>
    /// Creates one notification item on the backend.
    /// </summary>
    Task<JsonElement> CreateAsync(CoreSnapshot scope, CoreTelegramItem item, CancellationToken ct);
    /// <summary>
    /// Reads an item's backend state, used when a create's outcome is unknown.
    /// </summary>
    Task<JsonElement> ReadAsync(CoreSnapshot scope, CoreTelegramItem item, CancellationToken ct);
    /// <summary>
    /// Asks the backend to retry one already created item.
    /// </summary>
    Task<JsonElement> RetryAsync(CoreSnapshot scope, CoreTelegramItem item, CancellationToken ct);
}

/// Objects durably staged by a service; the transport is intentionally small
/// so production can later replace JSON HttpClient without changing services.
public interface ICoreClientSignatureWire
{
    /// <summary>
    /// Uploads the signature PNG with the given query fields.
    /// </summary>
    Task<JsonElement> UploadAsync(IReadOnlyDictionary<string, string> query,
        byte[] png, CancellationToken ct);
    /// <summary>
    /// Stores the signature body for an order.
    /// </summary>
    Task<JsonElement> PutAsync(string orderId, byte[] body, CancellationToken ct);
    /// <summary>
    /// Reads the order's signature record.
    /// </summary>
    Task<JsonElement> GetAsync(string orderId, CancellationToken ct);
    /// <summary>
    /// Reads the raw signature content bytes.
    /// </summary>
    Task<byte[]> ContentAsync(string orderId, CancellationToken ct);
}
