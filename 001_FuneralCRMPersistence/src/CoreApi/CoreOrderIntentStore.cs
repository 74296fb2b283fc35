/*
 * Keeps, for each CoreDataScope, one encrypted JSON journal of order intents, checkout drafts,
 * stored amendments and amendment copies, plus a capped quarantine file for records that could not
 * be loaded. Every operation except quarantine listing runs through LockedAsync: it takes a
 * per-file semaphore and an exclusive lock file, decrypts and rebuilds the journal, quarantines
 * bad records and cross-checks the rest. It then hands the live Journal to a delegate that changes
 * its dictionaries in place and says whether to persist, which WriteAtomicAsync does through a
 * temporary file and a rename. Drafts and amendments use optimistic revisions: callers pass the
 * revision they read, and each change adds one. Freezing a draft or amendment pins a checkout
 * intent, and CompareExchangeAsync advances that intent, retiring a confirmed amendment.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Text.Json;
using FuneralCRM.Application.CoreApi;
using FuneralCRM.Persistence.Authentication;

namespace FuneralCRM.Persistence.CoreApi;

// Encrypted file-backed bounded journal. No SQLite, ADO.NET, EF, raw SQL, migrations, or queries.
public sealed class CoreOrderIntentStore(string root, ISessionDataProtector protector)
    : ICoreOrderIntentStore, ICoreOrderDraftStore, ICoreAmendmentStore
{
    /// <summary>
    /// Static, so it is shared by every store instance in the process and keyed by the journal's
    /// full path: one single-slot semaphore per scope file serialises both journal and quarantine
    /// access within the process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new();
    /// <summary>
    /// Normalised once to an absolute path; every scope directory is derived from it through
    /// DirectoryUnder.
    /// </summary>
    private readonly string baseDirectory = Path.GetFullPath(root);
    /// <summary>
    /// Only the newest 500 quarantine entries survive a write, because older ones are dropped by
    /// TakeLast.
    /// </summary>
    private const int QuarantineLimit = 500;
    private const string FileName = "order-intents.v1.bin";
    private const string QuarantineFile = "order-intents.quarantine.v1.bin";
    /// <summary>
    /// The 64 MiB cap is checked against the stored file length before reading, where an oversize
    /// file counts as corruption, and against the encrypted bytes before writing, where it yields
    /// intent_store_full.
    /// </summary>
    private const int MaximumFileBytes = 64 * 1024 * 1024;

    /// <summary>
    /// Intents are keyed by CommandId and drafts and amendments by OrderId, while copies use their
    /// own Id. The optional dictionaries are declared nullable, but LockedAsync always builds them
    /// non-null, which is why callers use the null-forgiving operator.
    /// </summary>
    private sealed record Journal(
        CoreDataScope Scope,
        Dictionary<string, CoreOrderIntent> Intents,
        Dictionary<string, CoreOrderDraft>? Drafts = null,
        Dictionary<string, CoreStoredAmendment>? Amendments = null,
        Dictionary<string, CoreAmendmentCopy>? AmendmentCopies = null)
    {
        /// <summary>
        /// Not serialised: it is rebuilt on every load from the quarantine file, so an order whose
        /// intent record was quarantined keeps blocking new intents and freezes for as long as that
        /// entry stays in the file.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public HashSet<string> QuarantinedOrders { get; init; } = new();
    }

    /// <summary>
    /// Intents and drafts are read as raw JsonElement so that each record can be parsed and
    /// validated on its own and quarantined alone. Amendments and copies are typed here, so a
    /// malformed one raises JsonException and the whole journal is reported corrupt.
    /// </summary>
    private sealed record RawJournal(
        CoreDataScope Scope,
        Dictionary<string, JsonElement> Intents,
        Dictionary<string, JsonElement>? Drafts = null,
        Dictionary<string, CoreStoredAmendment>? Amendments = null,
        Dictionary<string, CoreAmendmentCopy>? AmendmentCopies = null);

    /// <summary>
    /// Kind is "intent", "draft" or "amendment", and Key is the journal dictionary key. OrderId is
    /// null when it could not be read, Reason holds the failure text from TryRecord or a fixed
    /// code, and Raw keeps the record's JSON text.
    /// </summary>
    public sealed record QuarantineEntry(string Kind, string Key, string? OrderId, string Reason,
        DateTimeOffset At, string Raw);

    // An amendment is either editable (no freeze) or frozen on exactly one checkout intent for
    // its base version, with no editable checkout draft and no other unresolved intent on the
    // same order; every other shape is rejected as corruption.
    private static void ValidateAmendments(Journal j)
    {
        // Each check failure in this loop falls through to the throw, so a single bad amendment
        // makes the whole journal corrupt rather than quarantining that amendment.
        foreach (var (key, entry) in j.Amendments!)
        {
            entry.Draft.ValidateStorage();
            entry.Draft.Original.Validate();
            // An editable checkout draft on the same order, meaning one that is not frozen,
            // conflicts with any amendment.
            var checkout = j.Drafts!.GetValueOrDefault(key);
            bool editableCheckout = checkout is not null && checkout.FrozenCommandId is null;
            // Any unresolved intent on this order other than the amendment's own frozen command
            // also conflicts.
            bool otherUnresolved = j.Intents!.Values.Any(i => i.OrderId == key && i.Unresolved
                && i.CommandId != entry.FrozenCommandId);
            // The key must equal the base order's id, and the base must belong to the journal's
            // scope.
            if (!editableCheckout && !otherUnresolved && key == entry.Draft.Original.OrderId
                && entry.Draft.Original.Scope == j.Scope)
            {
                if (entry.FrozenCommandId is null)
                {
                    // An unfrozen amendment is valid only when FrozenDraftRevision is also null; a
                    // leftover revision without a command is corruption.
                    if (entry.FrozenDraftRevision is null) continue;
                }
                else if (j.Intents.TryGetValue(entry.FrozenCommandId, out var pinned)
                    && pinned.OrderId == key
                    && pinned.BaseVersion == entry.Draft.Original.Version
                    && pinned.Path.EndsWith("/checkout", StringComparison.Ordinal)
                    && entry.FrozenDraftRevision == entry.Draft.Revision - 1)
                    continue;
            }
            throw new CoreApiException("intent_store_corrupt");
        }

        // Copies need only valid content, a key equal to their Id, and a base in this scope; they
        // are not checked against intents.
        foreach (var (id, copy) in j.AmendmentCopies!)
        {
            copy.Draft.ValidateStorage();
            copy.Draft.Original.Validate();
            if (id != copy.Id || copy.Draft.Original.Scope != j.Scope)
                throw new CoreApiException("intent_store_corrupt");
        }
    }

    /// <summary>
    /// Takes the same gate as LockedAsync for this scope but not the lock file, and it neither
    /// creates the directory nor writes anything.
    /// </summary>
    public async Task<IReadOnlyList<QuarantineEntry>> ListQuarantineAsync(
        CoreDataScope scope, CancellationToken ct)
    {
        var directory = scope.DirectoryUnder(baseDirectory);
        var gate = Gates.GetOrAdd(Path.Combine(directory, FileName), _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct);
        try
        {
            return await ReadQuarantineAsync(directory, ct);
        }
        finally { gate.Release(); }
    }
    private static string QuarantinePath(string directory)
        => Path.Combine(directory, QuarantineFile);
    /// <summary>
    /// The caller must already hold the gate. A missing file gives an empty list, while a file over
    /// the size cap, invalid JSON or a JSON null all count as corruption.
    /// </summary>
    private async Task<List<QuarantineEntry>> ReadQuarantineAsync(string directory, CancellationToken ct)
    {
        var path = QuarantinePath(directory);
        if (!File.Exists(path)) return new();
        if (new FileInfo(path).Length > MaximumFileBytes)
            throw new CoreApiException("intent_store_corrupt");
        try { return JsonSerializer.Deserialize<List<QuarantineEntry>>(
                  await protector.UnprotectAsync(await File.ReadAllBytesAsync(path, ct), ct))
              ?? throw new CoreApiException("intent_store_corrupt"); }
        catch (JsonException) { throw new CoreApiException("intent_store_corrupt"); }
    }
    /// <summary>
    /// The temporary name is unique and sits beside the target, so the final move stays within the
    /// directory. CreateNew refuses an existing file instead of overwriting it.
    /// </summary>
    private async Task WriteAtomicAsync(string path, byte[] plain, CancellationToken ct)
    {
        var encrypted = await protector.ProtectAsync(plain, ct);
        if (encrypted.Length > MaximumFileBytes)
            throw new CoreApiException("intent_store_full");
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var file = new FileStream(temporary, FileMode.CreateNew,
                FileAccess.Write, FileShare.None))
            {
                await file.WriteAsync(encrypted, ct);
                await file.FlushAsync(ct);
                // Flushing to disk before the move means the rename never exposes a file whose
                // bytes have not reached storage.
                file.Flush(true);   // data + metadata before the atomic rename
            }
            // A cancellation after the data is written but before the move leaves the previous
            // file in place, and the finally block removes the temporary file.
            ct.ThrowIfCancellationRequested();
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Returns null and the parsed value on success, or a reason string with a null value. A
    /// failing CoreApiException with code record_mismatch gives "CoreApiException:record_mismatch",
    /// and any other exception gives just its type name.
    /// </summary>
    private static string? TryRecord<T>(JsonElement element, Action<T> validate, out T? value) where T : class
    {
        value = null;
        try
        {
            value = JsonSerializer.Deserialize<T>(element) ?? throw new CoreApiException("record_null");
            validate(value);
            return null;
        }
        catch (OperationCanceledException) { throw; }
        catch (CoreApiException e) { value = null; return "CoreApiException:" + e.Code; }
        catch (Exception e) { value = null; return e.GetType().Name; }
    }

    /// <summary>
    /// A best-effort read used for quarantine entries: it returns the OrderId string even from a
    /// record that failed validation, and null when the element is not an object or the property is
    /// missing or not a string.
    /// </summary>
    private static string? OrderIdOf(JsonElement element)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty("OrderId", out var id)
            && id.ValueKind == JsonValueKind.String ? id.GetString() : null;

    // Serialises access per journal file in-process and across processes, loads and validates the
    // journal, quarantines unreadable records, runs the action and persists when it asks to.
    private async Task<T> LockedAsync<T>(CoreDataScope scope, Func<Journal, (T Result, bool Write)> action,
        CancellationToken ct)
    {
        var directory = scope.DirectoryUnder(baseDirectory);
        // Creates the scope directory even for read-only calls, so the lock file below can always
        // be opened.
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, FileName);
        var gate = Gates.GetOrAdd(path, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct);
        try
        {
            // FileShare.None on a sibling lock file excludes other processes for the whole load,
            // action and write. A concurrent holder makes this open fail instead of waiting.
            using var fileLock = new FileStream(path + ".lock", FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None);
            // When no journal file exists yet, the action sees empty collections, and its first
            // write creates the file.
            var journal = new Journal(scope, new Dictionary<string, CoreOrderIntent>(),
                new Dictionary<string, CoreOrderDraft>(), new Dictionary<string, CoreStoredAmendment>(),
                new Dictionary<string, CoreAmendmentCopy>());
            if (File.Exists(path))
            {
                // Checks the size before reading or decrypting anything.
                if (new FileInfo(path).Length > MaximumFileBytes)
                    throw new CoreApiException("intent_store_corrupt");
                var quarantined = new List<QuarantineEntry>();
                try
                {
                    var raw = JsonSerializer.Deserialize<RawJournal>(
                            await protector.UnprotectAsync(await File.ReadAllBytesAsync(path, ct), ct))
                        ?? throw new CoreApiException("intent_store_corrupt");
                    // A journal from another scope, or one without an intents map, is rejected
                    // whole rather than quarantined.
                    if (raw.Scope != scope || raw.Intents is null)
                        throw new CoreApiException("intent_store_corrupt");

                    var intents = new Dictionary<string, CoreOrderIntent>();
                    // Each intent must validate and be stored under its own CommandId in this
                    // scope; anything else is quarantined with its raw text.
                    foreach (var (key, element) in raw.Intents)
                    {
                        var reason = TryRecord<CoreOrderIntent>(element, i =>
                        {
                            i.Validate();
                            if (key != i.CommandId || i.Scope != scope)
                                throw new CoreApiException("record_mismatch");
                        }, out var intent);
                        if (reason is null) intents.Add(key, intent!);
                        else quarantined.Add(new QuarantineEntry("intent", key, OrderIdOf(element), reason,
                            DateTimeOffset.UtcNow, element.GetRawText()));
                    }

                    // Only intent entries have been added to the quarantine list so far, so this
                    // set holds exactly the command ids of intents quarantined in this load.
                    var lostCommands = quarantined.Select(q => q.Key).ToHashSet(StringComparer.Ordinal);
                    var drafts = new Dictionary<string, CoreOrderDraft>();
                    foreach (var (key, element) in raw.Drafts ?? new Dictionary<string, JsonElement>())
                    {
                        var reason = TryRecord<CoreOrderDraft>(element, d =>
                        {
                            d.Validate();
                            if (key != d.OrderId || d.Scope != scope)
                                throw new CoreApiException("record_mismatch");
                            // A draft frozen on an intent that was just quarantined cannot be
                            // honoured, so it is quarantined as well.
                            if (d.FrozenCommandId is { } frozen && lostCommands.Contains(frozen))
                                throw new CoreApiException("frozen_intent_quarantined");
                        }, out var draft);
                        if (reason is null) drafts.Add(key, draft!);
                        else quarantined.Add(new QuarantineEntry("draft", key, OrderIdOf(element), reason,
                            DateTimeOffset.UtcNow, element.GetRawText()));
                    }

                    // Amendments frozen on a lost intent are removed and quarantined under a fixed
                    // reason. Their Raw text is serialised again because they were parsed as typed
                    // records.
                    var amendments = raw.Amendments ?? new Dictionary<string, CoreStoredAmendment>();
                    foreach (var (key, amendment) in amendments
                        .Where(a => a.Value.FrozenCommandId is { } f && lostCommands.Contains(f)).ToList())
                    {
                        amendments.Remove(key);
                        quarantined.Add(new QuarantineEntry("amendment", key, key,
                            "CoreApiException:frozen_intent_quarantined", DateTimeOffset.UtcNow,
                            JsonSerializer.Serialize(amendment)));
                    }
                    journal = new Journal(scope, intents, drafts, amendments,
                        raw.AmendmentCopies ?? new Dictionary<string, CoreAmendmentCopy>());
                    ValidateAmendments(journal);
                    // A frozen draft's pinned intent must exist on the same order and carry the
                    // dispatch's RequestId. With no Dispatch, the intent's RequestId must be null;
                    // with one, the intent's BaseVersion must equal the dispatch's RequestVersion.
                    foreach (var (key, draft) in journal.Drafts!)
                    {
                        draft.Validate();
                        if (key != draft.OrderId || draft.Scope != scope)
                            throw new CoreApiException("intent_store_corrupt");
                        if (draft.FrozenCommandId is not { } frozen) continue;
                        if (!journal.Intents.TryGetValue(frozen, out var pinned) || pinned.OrderId != key
                            || pinned.RequestId != draft.Dispatch?.RequestId
                            || draft.Dispatch is { } dispatch && pinned.BaseVersion != dispatch.RequestVersion)
                            throw new CoreApiException("intent_store_corrupt");
                    }
                    foreach (var (key, intent) in journal.Intents)
                    {
                        intent.Validate();
                        if (key != intent.CommandId || intent.Scope != scope)
                            throw new CoreApiException("intent_store_corrupt");
                    }
                    // No order may have more than one unresolved intent; two unresolved intents
                    // for one order make the journal corrupt.
                    if (journal.Intents.Values.Where(i => i.Unresolved).GroupBy(i => i.OrderId)
                        .Any(g => g.Count() > 1))
                        throw new CoreApiException("intent_store_corrupt");
                }
                catch (JsonException) { throw new CoreApiException("intent_store_corrupt"); }

                // The quarantine file is written before the cleaned journal. If the second write
                // fails, the bad records are still kept in quarantine and the next load
                // quarantines them again, which duplicates entries but loses nothing.
                if (quarantined.Count > 0)
                {
                    var kept = (await ReadQuarantineAsync(directory, ct)).Concat(quarantined)
                        .TakeLast(QuarantineLimit).ToList();
                    await WriteAtomicAsync(QuarantinePath(directory), JsonSerializer.SerializeToUtf8Bytes(kept), ct);
                    await WriteAtomicAsync(path, JsonSerializer.SerializeToUtf8Bytes(journal), ct);
                    foreach (var entry in quarantined)
                        Trace.WriteLine("CoreOrderIntentStore quarantine: " + entry.Kind + " " + entry.Reason);
                }
            }
            // The blocked set comes from every retained "intent" entry in the quarantine file,
            // including ones from earlier loads, and not only from this load.
            journal = journal with
            {
                QuarantinedOrders = (await ReadQuarantineAsync(directory, ct))
                    .Where(q => q.Kind == "intent" && q.OrderId is not null)
                    .Select(q => q.OrderId!).ToHashSet(StringComparer.Ordinal),
            };
            // Checked before the action so that a cancelled call neither changes nor persists the
            // journal.
            ct.ThrowIfCancellationRequested();
            // The action runs synchronously under both locks and changes the journal in place. If
            // it throws, nothing is written, and the next call reloads from disk, so partial
            // changes in memory are discarded.
            var (result, write) = action(journal);
            if (write)
                await WriteAtomicAsync(path, JsonSerializer.SerializeToUtf8Bytes(journal), ct);
            return result;
        }
        finally { gate.Release(); }
    }

    // ---- checkout drafts ----

    // Copies a frozen draft whose checkout was rejected on its first attempt or cancelled
    // into a new editable draft at newOrderId with fresh line ids, in one locked journal write.
    public Task<CoreOrderDraft> CloneRejectedDraftAsync(CoreDataScope scope, string orderId,
        string commandId, string newOrderId, CancellationToken ct)
    {
        CoreOrderIntent.Id(newOrderId);
        return LockedAsync(scope, j =>
        {
            // Copying is allowed only from a draft frozen on this command whose intent was
            // Rejected on its first attempt or Cancelled after any number of attempts; a Rejected
            // intent with 2 attempts gives draft_frozen.
            var draft = j.Drafts!.GetValueOrDefault(orderId) ?? throw new CoreApiException("draft_missing");
            if (draft.FrozenCommandId != commandId
                || !j.Intents!.TryGetValue(commandId, out var intent)
                || (intent.State != CoreIntentState.Rejected || intent.Attempts != 1)
                    && intent.State != CoreIntentState.Cancelled)
                throw new CoreApiException("draft_frozen");
            // The new order id must be free of any draft, amendment or intent, whether resolved or
            // not.
            if (j.Drafts!.ContainsKey(newOrderId) || j.Amendments!.ContainsKey(newOrderId)
                || j.Intents!.Values.Any(i => i.OrderId == newOrderId))
                throw new CoreApiException("draft_conflict");   // amendment-occupied too
            // The frozen source draft is left in place, and the copy starts unfrozen at revision 1
            // with no dispatch, matching what SaveDraftAsync expects of a new draft.
            var clone = draft with
            {
                OrderId = newOrderId, Revision = 1,
                FrozenCommandId = null, Dispatch = null,
                Lines = draft.Lines.Select(l => l with { Id = Guid.NewGuid().ToString() }).ToArray(),
            };
            clone.Validate();
            j.Drafts![newOrderId] = clone;
            return (clone, true);
        }, ct);
    }

    public Task<IReadOnlyList<CoreOrderDraft>> ListDraftsAsync(
        CoreDataScope scope, CancellationToken ct)
        => LockedAsync(scope, j => ((IReadOnlyList<CoreOrderDraft>)j.Drafts!.Values.ToArray(), false), ct);

    public Task<CoreOrderDraft?> ReadDraftAsync(
        CoreDataScope scope, string orderId, CancellationToken ct)
    {
        CoreOrderIntent.Id(orderId);
        // Returns null when the order has no draft, and never writes.
        return LockedAsync(scope, j => (j.Drafts?.GetValueOrDefault(orderId), false), ct);
    }

    public Task<CoreOrderDraft> SaveDraftAsync(CoreOrderDraft draft, long expectedRevision,
        CancellationToken ct)
    {
        draft.Validate();
        return LockedAsync(draft.Scope, j =>
        {
            var current = j.Drafts!.GetValueOrDefault(draft.OrderId);
            // Compare-and-set: a new draft passes expectedRevision 0 and must carry revision 1,
            // while an existing draft at revision 3 needs expectedRevision 3 and an incoming
            // revision 4.
            if ((current?.Revision ?? 0) != expectedRevision || draft.Revision != expectedRevision + 1)
                throw new CoreApiException("draft_conflict");   // compare-and-set under the journal FileShare.None lock
            // Any amendment, any freeze on either side, or any intent for this order, resolved or
            // not, makes the draft read-only here.
            if (j.Amendments!.ContainsKey(draft.OrderId)
                || current?.FrozenCommandId is not null || draft.FrozenCommandId is not null
                || j.Intents!.Values.Any(i => i.OrderId == draft.OrderId)) throw new CoreApiException("draft_frozen");
            j.Drafts[draft.OrderId] = draft;
            return (draft, true);
        }, ct);
    }

    // Freeze the checkout bytes and marker under one locked journal write; retry is idempotent for the same command.
    public Task<CoreOrderIntent> FreezeCheckoutAsync(CoreDataScope scope, string orderId, long expectedRevision,
        string commandId, CancellationToken ct, bool includePhone = false)
    {
        CoreOrderIntent.Id(orderId);
        CoreOrderIntent.Id(commandId);
        return LockedAsync(scope, j =>
        {
            var draft = j.Drafts!.GetValueOrDefault(orderId) ?? throw new CoreApiException("draft_missing");
            // A retry with the same command returns the intent already pinned and writes nothing.
            // The revision is not checked on this path because the freeze has already raised it.
            if (draft.FrozenCommandId is { } frozen)
            {
                if (frozen != commandId) throw new CoreApiException("draft_frozen");
                return (j.Intents![frozen], false);
            }
            if (draft.Revision != expectedRevision)
                throw new CoreApiException("draft_conflict");
            // An amendment and a checkout may never share an OrderId, fail closed.
            if (j.Amendments!.ContainsKey(orderId)
                || j.Intents!.ContainsKey(commandId)
                || j.Intents.Values.Any(i => i.OrderId == orderId)
                || j.QuarantinedOrders.Contains(orderId))
                throw new CoreApiException("order_intent_unresolved");
            // A draft with a Dispatch becomes a convert intent bound to that request id, and one
            // without becomes a plain checkout. This matches the RequestId check made at load
            // time.
            var dispatch = draft.Dispatch;
            var intent = dispatch is null
                ? CoreOrderIntent.Create(scope, orderId, commandId, "checkout",
                    draft.CheckoutBytes(commandId, includePhone))
                : CoreOrderIntent.CreateConvert(scope, orderId, commandId, dispatch.RequestId,
                    draft.ConvertBytes(commandId, includePhone));
            j.Intents![commandId] = intent;
            // Raising the revision together with setting FrozenCommandId makes any save made
            // against the pre-freeze revision fail with draft_conflict.
            j.Drafts[orderId] = draft with { FrozenCommandId = commandId, Revision = draft.Revision + 1 };
            return (intent, true);
        }, ct);
    }

    public Task<CoreOrderIntent> EnqueueAsync(CoreOrderIntent intent, CancellationToken ct)
    {
        intent.Validate();
        // Only brand-new intents are accepted: Pending, no attempts and revision 1.
        if (intent.State != CoreIntentState.Pending || intent.Attempts != 0 || intent.Revision != 1)
            throw new CoreApiException("invalid_intent_state");
        return LockedAsync(intent.Scope, j =>
        {
            // While an order has an editable draft, its intent must come from FreezeCheckoutAsync
            // so that the draft and intent change together; a frozen draft does not block.
            var draft = j.Drafts?.GetValueOrDefault(intent.OrderId);
            if (draft is not null && draft.FrozenCommandId is null)
                throw new CoreApiException("draft_requires_atomic_freeze");
            // The same command id with the same payload is returned unchanged. This runs before
            // the unresolved check, so replaying an intent that is still pending succeeds.
            if (j.Intents!.TryGetValue(intent.CommandId, out var existing))
            {
                if (!existing.SamePayload(intent)) throw new CoreApiException("intent_payload_conflict");
                return (existing, false);
            }
            if (j.Amendments!.ContainsKey(intent.OrderId))
                throw new CoreApiException("amendment_requires_atomic_freeze");
            // Keeps the load-time rule of at most one unresolved intent per order, and also
            // refuses orders whose intent was quarantined.
            if (j.Intents!.Values.Any(i => i.OrderId == intent.OrderId && i.Unresolved)
                || j.QuarantinedOrders.Contains(intent.OrderId))
                throw new CoreApiException("order_intent_unresolved");
            j.Intents[intent.CommandId] = intent;
            return (intent, true);
        }, ct);
    }

    public Task<CoreOrderIntent?> GetAsync(CoreDataScope scope, string commandId, CancellationToken ct)
    {
        CoreOrderIntent.Id(commandId);
        return LockedAsync(scope, j => (j.Intents!.GetValueOrDefault(commandId), false), ct);
    }

    public Task<IReadOnlyList<CoreOrderIntent>> ListAsync(CoreDataScope scope, CancellationToken ct)
        => LockedAsync(scope, j => ((IReadOnlyList<CoreOrderIntent>)[.. j.Intents!.Values.OrderBy(i => i.CreatedAt)], false), ct);

    public Task<bool> CompareExchangeAsync(CoreOrderIntent expected, CoreOrderIntent replacement, CancellationToken ct)
    {
        expected.Validate(); replacement.Validate();
        // A step leaves an unresolved command and never returns it to Pending; the attempt count
        // grows by one only for a new send (Unknown) and is otherwise kept.
        bool newAttempt = replacement.Attempts == expected.Attempts + 1;
        // The checks are made before taking the lock. They require the same payload and CreatedAt,
        // a revision one higher, an unresolved starting state, and an unchanged CancelBodyBase64
        // once one has been set.
        if (!expected.SamePayload(replacement) || expected.CreatedAt != replacement.CreatedAt
            || replacement.Revision != expected.Revision + 1 || !expected.Unresolved
            || expected.CancelBodyBase64 is not null && expected.CancelBodyBase64 != replacement.CancelBodyBase64
            || replacement.State == CoreIntentState.Pending
            || (newAttempt ? replacement.State != CoreIntentState.Unknown : replacement.Attempts != expected.Attempts))
            throw new CoreApiException("invalid_intent_transition");
        return LockedAsync(expected.Scope, j =>
        {
            // A stored intent that differs from expected, including one advanced by another
            // caller, returns false without writing; the caller must re-read and try again.
            if (!j.Intents!.TryGetValue(expected.CommandId, out var current) || current != expected)
                return (false, false);
            // Settling runs first, so if it throws, neither the amendment nor the intent change is
            // written.
            SettleAmendment(j, replacement);
            j.Intents[expected.CommandId] = replacement;
            return (true, true);
        }, ct);
    }

    // ---------- amendments ----------
    public Task<IReadOnlyList<CoreStoredAmendment>> ListAmendmentsAsync(CoreDataScope scope, CancellationToken ct)
        => LockedAsync(scope, j => ((IReadOnlyList<CoreStoredAmendment>)j.Amendments!.Values.ToArray(), false), ct);

    public Task<CoreStoredAmendment?> ReadAmendmentAsync(CoreDataScope scope, string orderId, CancellationToken ct)
        => LockedAsync(scope, j => (j.Amendments!.GetValueOrDefault(orderId), false), ct);

    public Task<IReadOnlyList<CoreAmendmentCopy>> ListAmendmentCopiesAsync(CoreDataScope scope, CancellationToken ct)
        => LockedAsync(scope, j => ((IReadOnlyList<CoreAmendmentCopy>)j.AmendmentCopies!.Values.ToArray(), false), ct);

    /// <summary>
    /// New amendments continue past the highest revision found in this order's copies, so revisions
    /// do not repeat: copies at revisions 3 and 7 give 8, and no copies give 1. checked throws on
    /// overflow.
    /// </summary>
    private static long NextRevision(Journal j, string orderId) => checked(
        j.AmendmentCopies!.Values.Where(c => c.Draft.Original.OrderId == orderId)
            .Select(c => c.Draft.Revision).DefaultIfEmpty(0).Max() + 1);

    private static void RequireReadFloor(Journal j, string orderId, int version)
    {
        // Rejects a read version lower than the floor that CoreCheckoutReadbackFloor.Minimum
        // computes for this order from the journal's intents.
        if (version < CoreCheckoutReadbackFloor.Minimum(j.Scope, orderId, j.Intents!.Values))
            throw new CoreApiException("order_readback_stale");
    }

    /// <summary>
    /// With exact false the revision is not compared; FreezeAmendmentAsync uses this so that a
    /// retry can still find an entry whose revision the freeze has already raised.
    /// </summary>
    private static CoreStoredAmendment Entry(Journal j, string orderId, long revision, bool exact = true)
    {
        var entry = j.Amendments!.GetValueOrDefault(orderId) ?? throw new CoreApiException("draft_missing");
        if (exact && entry.Draft.Revision != revision) throw new CoreApiException("draft_conflict");
        return entry;
    }

    private static CoreStoredAmendment Editable(Journal j, string orderId, long revision)
    {
        var entry = Entry(j, orderId, revision);
        if (entry.FrozenCommandId is not null) throw new CoreApiException("draft_frozen");
        NoUnresolved(j, orderId);
        return entry;
    }

    private static void NoUnresolved(Journal j, string orderId)
    {
        // Orders with an unresolved intent, or with a quarantined one, cannot start or change
        // amendment work.
        if (j.Intents!.Values.Any(i => i.OrderId == orderId && i.Unresolved) || j.QuarantinedOrders.Contains(orderId))
            throw new CoreApiException("order_intent_unresolved");
    }

    private static CoreAmendmentCopy Copy(Journal j, CoreStoredAmendment entry, string reason)
    {
        // The copy stores the draft, the reason, the current UTC time and any frozen command under
        // a new GUID. Copies are only ever added, never removed, by this store.
        var copy = new CoreAmendmentCopy(Guid.NewGuid().ToString(), entry.Draft, reason, DateTimeOffset.UtcNow,
            entry.FrozenCommandId);
        j.AmendmentCopies!.Add(copy.Id, copy);
        return copy;
    }

    public Task<CoreStoredAmendment> CreateAmendmentAsync(CoreAmendmentBase original, string timezone,
        CancellationToken ct)
    {
        original.Validate();
        return LockedAsync(original.Scope, j =>
        {
            RequireReadFloor(j, original.OrderId, original.Version);
            // An existing amendment, or an editable checkout draft for the same order, blocks
            // creation; a frozen checkout draft does not.
            if (j.Amendments!.ContainsKey(original.OrderId) || j.Drafts!.GetValueOrDefault(original.OrderId) is { FrozenCommandId: null })
                throw new CoreApiException("draft_conflict");
            NoUnresolved(j, original.OrderId);
            // The initial binding is taken from the base's session generation and authority stamp.
            var entry = new CoreStoredAmendment(CoreOrderAmendmentDraft.Start(original, timezone)
                with { Revision = NextRevision(j, original.OrderId) },
                new(original.SessionGeneration, original.AuthorityStamp));
            j.Amendments.Add(original.OrderId, entry);
            return (entry, true);
        }, ct);
    }

    // Protected checkout fields keep their stored values unless the caller may edit them.
    public Task<CoreStoredAmendment> SaveAmendmentAsync(CoreDataScope scope, string orderId, long expectedRevision,
        CoreCheckoutRawForm form, ImmutableArray<CoreAmendmentLineEdit> lines, bool canPhone, CancellationToken ct)
    {
        return LockedAsync(scope, j =>
        {
            var entry = Editable(j, orderId, expectedRevision);
            // Without canPhone, protected keys are removed from the incoming form and the stored
            // protected values are put back. A stored phone X stays X whether the form sends Y or
            // omits the field.
            var fields = form.Fields.Where(p => canPhone || !CoreCheckoutSchema.Protected(p.Key))
                .ToDictionary(p => p.Key, p => p.Value);
            if (!canPhone)
                foreach (var (key, value) in entry.Draft.Form.Fields.Where(p => CoreCheckoutSchema.Protected(p.Key)))
                    fields[key] = value;
            var saved = entry with { Draft = entry.Draft with { Revision = entry.Draft.Revision + 1,
                Form = new CoreCheckoutRawForm(fields), Lines = lines } };
            // Validated after the revision is raised, so an invalid edit throws inside the action
            // and nothing is written.
            saved.Draft.ValidateStorage();
            j.Amendments![orderId] = saved;
            return (saved, true);
        }, ct);
    }

    public Task<CoreStoredAmendment> BindAmendmentAsync(CoreDataScope scope, string orderId, long expectedRevision,
        CoreSnapshot current, int readVersion, CancellationToken ct)
    {
        return LockedAsync(scope, j =>
        {
            // The snapshot's session is checked and its user and tenant must form this scope
            // before the journal is used.
            CoreAmendmentBase.RequireSession(current);
            if (scope != new CoreDataScope(current.Credentials.User.Id, current.TenantId))
                throw new CoreApiException("scope_mismatch");
            RequireReadFloor(j, orderId, readVersion);
            var entry = Editable(j, orderId, expectedRevision);
            // Binding is allowed only against the exact base version the amendment was started
            // from; any other read version gives a 409.
            if (readVersion != entry.Draft.Original.Version)
                throw new CoreApiException("amendment_base_changed", status: 409);
            // Records the generation and cache stamp that FreezeAmendmentAsync later requires to
            // match exactly. The revision is not raised here.
            var bound = entry with { Binding = new(current.Generation, current.CacheStamp) };
            j.Amendments![orderId] = bound;
            return (bound, true);
        }, ct);
    }

    // A confirmed intent that settles the frozen command of an amendment retires the amendment
    // into an "applied" copy.
    private static void SettleAmendment(Journal j, CoreOrderIntent intent)
    {
        // Acts only on a Confirmed intent that is the amendment's frozen command while the
        // amendment is still exactly one revision past its freeze.
        if (intent.State == CoreIntentState.Confirmed && j.Amendments!.TryGetValue(intent.OrderId, out var amended)
            && amended.FrozenCommandId == intent.CommandId
            && amended.FrozenDraftRevision == amended.Draft.Revision - 1)
        {
            // A confirmation without a receipt throws, so the whole compare-exchange is abandoned.
            if (intent.ReceiptJson is null) throw new CoreApiException("invalid_receipt");
            CoreCheckoutReadbackFloor.Minimum(intent.Scope, intent.OrderId, [intent]);
            // The amendment is kept as an "applied" copy and removed, which leaves the order free
            // for a new amendment.
            Copy(j, amended, "applied");
            j.Amendments!.Remove(intent.OrderId);
        }
    }

    public Task<CoreOrderIntent> FreezeAmendmentAsync(CoreDataScope scope, string orderId, long expectedRevision,
        string commandId, CoreSnapshot current, CoreCatalogDetailsSnapshot? catalog, CancellationToken ct)
    {
        return LockedAsync(scope, j =>
        {
            CoreAmendmentBase.RequireSession(current);
            if (scope != new CoreDataScope(current.Credentials.User.Id, current.TenantId))
                throw new CoreApiException("scope_mismatch");
            // Looked up without a revision check so that a same-command retry returns the existing
            // intent after the freeze has raised the revision.
            var entry = Entry(j, orderId, expectedRevision, false);
            if (entry.FrozenCommandId is { } frozen)
            {
                if (frozen != commandId) throw new CoreApiException("draft_frozen");
                return (j.Intents![frozen], false);
            }
            // Unresolved intents and the revision are checked only for a first freeze, after the
            // retry path.
            NoUnresolved(j, orderId);
            if (entry.Draft.Revision != expectedRevision)
                throw new CoreApiException("draft_conflict");
            // The binding must match the exact generation/stamp this request is being
            // validated against.
            if (entry.Binding != new CoreAmendmentBinding(current.Generation, current.CacheStamp))
                throw new CoreApiException("amendment_rebind_required");
            // A command id already used by any intent cannot start a new freeze.
            if (j.Intents!.ContainsKey(commandId))
                throw new CoreApiException("intent_payload_conflict");
            // The pinned session values are used only to build the request body; the stored draft
            // keeps its own Original.
            var pinned = entry.Draft with { Original = entry.Draft.Original with
                { SessionGeneration = current.Generation, AuthorityStamp = current.CacheStamp } };
            var plan = CoreOrderAmendmentSerializer.Prepare(current, pinned, commandId, catalog);
            // Amendments are sent as checkout-kind intents, which is the shape ValidateAmendments
            // expects of a frozen amendment's pinned intent.
            var intent = CoreOrderIntent.Create(scope, orderId, commandId, "checkout", plan.Body.Span);
            j.Intents.Add(commandId, intent);
            // Storing the old revision as FrozenDraftRevision and raising the draft revision by
            // one keeps the invariant checked by ValidateAmendments and by SettleAmendment.
            j.Amendments![orderId] = entry with { FrozenCommandId = commandId,
                FrozenDraftRevision = entry.Draft.Revision, Draft = entry.Draft with
                { Revision = entry.Draft.Revision + 1 } };
            return (intent, true);
        }, ct);
    }

    public Task<CoreStoredAmendment> ReopenAmendmentAsync(CoreDataScope scope, string orderId,
        long expectedRevision, string commandId, CancellationToken ct)
    {
        return LockedAsync(scope, j =>
        {
            // Requires the exact revision and a pinned intent Rejected on its first attempt or
            // Cancelled, the same rule CloneRejectedDraftAsync uses.
            var entry = Entry(j, orderId, expectedRevision);
            if (entry.FrozenCommandId != commandId || !j.Intents!.TryGetValue(commandId, out var intent)
                || (intent.State != CoreIntentState.Rejected || intent.Attempts != 1)
                    && intent.State != CoreIntentState.Cancelled)
            {
                throw new CoreApiException("draft_frozen");
            }
            NoUnresolved(j, orderId);
            // Clears the freeze and the binding, so the amendment must be bound again before it
            // can be frozen again.
            var editable = entry with { Draft = entry.Draft with { Revision = entry.Draft.Revision + 1 },
                FrozenCommandId = null, FrozenDraftRevision = null, Binding = null };
            j.Amendments![orderId] = editable;
            return (editable, true);
        }, ct);
    }

    public Task<CoreAmendmentCopy> ArchiveAmendmentAsync(CoreDataScope scope, string orderId, long expectedRevision,
        CancellationToken ct)
    {
        return LockedAsync(scope, j =>
        {
            // Only an editable, unfrozen amendment on an order with nothing unresolved can be
            // discarded; its content survives as a "discarded" copy.
            var entry = Editable(j, orderId, expectedRevision);
            var copy = Copy(j, entry, "discarded");
            j.Amendments!.Remove(orderId);
            return (copy, true);
        }, ct);
    }

    public Task<CoreStoredAmendment> ReloadAmendmentAsync(CoreAmendmentBase original, string timezone,
        long expectedRevision, CancellationToken ct)
    {
        original.Validate();
        return LockedAsync(original.Scope, j =>
        {
            RequireReadFloor(j, original.OrderId, original.Version);
            var entry = Entry(j, original.OrderId, expectedRevision);
            NoUnresolved(j, original.OrderId);
            // A frozen amendment can be reloaded only after its intent was Rejected or Cancelled,
            // with any number of attempts, unlike reopening.
            if (entry.FrozenCommandId is { } frozen
                && j.Intents![frozen].State
                    is not (CoreIntentState.Rejected or CoreIntentState.Cancelled))
                throw new CoreApiException("draft_frozen");
            // The base version may stay the same or move forward, but never move back.
            if (original.Version < entry.Draft.Original.Version)
                throw new CoreApiException("order_readback_stale");
            // The previous draft is kept as a "reloaded" copy, and the replacement continues the
            // revision sequence with a binding taken from the new base.
            Copy(j, entry, "reloaded");
            var reloaded = new CoreStoredAmendment(CoreOrderAmendmentDraft.Start(original, timezone)
                with { Revision = entry.Draft.Revision + 1 },
                new(original.SessionGeneration, original.AuthorityStamp));
            j.Amendments![original.OrderId] = reloaded;
            return (reloaded, true);
        }, ct);
    }

    public Task<CoreStoredAmendment> RestoreAmendmentCopyAsync(CoreAmendmentBase fresh, string copyId,
        CancellationToken ct)
    {
        fresh.Validate();
        return LockedAsync(fresh.Scope, j =>
        {
            // The read floor is checked before the copy is looked up, so a stale base fails first.
            RequireReadFloor(j, fresh.OrderId, fresh.Version);
            var copy = j.AmendmentCopies!.GetValueOrDefault(copyId) ?? throw new CoreApiException("draft_missing");
            // A copy can be restored only onto the same order at the same base version it was
            // taken from; otherwise the call fails with 409.
            if (copy.Draft.Original.OrderId != fresh.OrderId || copy.Draft.Original.Version != fresh.Version)
                throw new CoreApiException("amendment_base_changed", status: 409);
            if (j.Amendments!.ContainsKey(fresh.OrderId) || j.Drafts!.GetValueOrDefault(fresh.OrderId) is { FrozenCommandId: null })
                throw new CoreApiException("draft_conflict");
            NoUnresolved(j, fresh.OrderId);
            // The restored draft takes NextRevision, which counts the copy being restored: if that
            // copy is the highest at revision 5, the result has revision 6.
            var restored = new CoreStoredAmendment(copy.Draft with { Revision = NextRevision(j, fresh.OrderId) },
                new(fresh.SessionGeneration, fresh.AuthorityStamp));
            j.Amendments.Add(fresh.OrderId, restored);
            return (restored, true);
        }, ct);
    }
}
