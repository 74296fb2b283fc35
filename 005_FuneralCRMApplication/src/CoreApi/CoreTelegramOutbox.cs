/*
 * Keeps a per-tenant, per-user journal of outgoing Telegram notifications and drives their
 * delivery. Order confirmations and issued documents are added as Queued rows under deterministic
 * source keys, so repeating the same event adds nothing. ProcessAsync holds a per-scope semaphore
 * while it loads the journal, picks rows the transport can deliver plus a rotating slice of rows
 * whose outcome is unknown, and hands each to Exchange. RetryAsync re-sends one failed row under
 * the same semaphore. Most public calls run Guard before and after touching the store, so results
 * are withheld once the session has changed in between.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace FuneralCRM.Application.CoreApi;

public sealed partial class CoreTelegramOutbox(CoreApiSession session, ICoreTelegramStore store, ICoreTelegramTransport wire, TimeProvider? clock = null) : ICoreOrderConfirmationObserver
{
    private CoreApiSession session = session;
    private ICoreTelegramStore store = store;
    private ICoreTelegramTransport wire = wire;
    /// <summary>
    /// Scope directory keys this instance has already loaded; only the first LoadAsync for a key
    /// turns leftover Sending rows into unknown-delivery errors.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> openedScopes = [];
    /// <summary>
    /// Per-scope start position into the rows awaiting reconciliation, advanced by 10 each pass so
    /// that successive passes rotate through a list longer than one batch.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> reconciliationOffsets = [];
    /// <summary>
    /// Supplies the time for cutoffs and row timestamps; it is the system clock when none is given.
    /// </summary>
    private readonly TimeProvider time = clock ?? TimeProvider.System;

    /// <summary>
    /// Requires an organization whose service is readable and whose role is one of the five listed;
    /// a null organization fails the pattern.
    /// </summary>
    public static bool CanOpen(CoreSnapshot snapshot) =>
        snapshot.Context.Organization is { Service.CanRead: true, Role: "OWNER" or "ADMIN" or "MANAGER" or "AGENT" or "EMPLOYEE" };

    /// <summary>
    /// Seven-day window: LoadAsync prunes Sent rows older than this, and Visible hides anything
    /// older.
    /// </summary>
    public static DateTimeOffset Cutoff(DateTimeOffset now) => now - TimeSpan.FromDays(7);

    /// <summary>
    /// Pending covers both Queued and Sending, and any other filter value keeps every status;
    /// results are newest first.
    /// </summary>
    public static IReadOnlyList<CoreTelegramItem> Visible(CoreTelegramJournal journal, DateTimeOffset now, CoreTelegramFilter filter) =>
        journal.Items.Where(x => x.CreatedAt >= Cutoff(now) && filter switch
        {
            CoreTelegramFilter.Pending => x.Status is CoreTelegramStatus.Queued or CoreTelegramStatus.Sending,
            CoreTelegramFilter.Sent => x.Status == CoreTelegramStatus.Sent,
            CoreTelegramFilter.Error => x.Status == CoreTelegramStatus.Error,
            _ => true
        }).OrderByDescending(x => x.CreatedAt).ToArray();

    /// <summary>
    /// Lists rows past the window that never reached Sent, oldest first; LoadAsync keeps these, but
    /// Visible does not show them.
    /// </summary>
    public static IReadOnlyList<CoreTelegramItem> SavedOldQueue(CoreTelegramJournal journal, DateTimeOffset now) =>
        journal.Items.Where(i => i.Status != CoreTelegramStatus.Sent && i.CreatedAt < Cutoff(now)).OrderBy(i => i.CreatedAt).ToArray();

    /// <summary>
    /// Scope is the user id plus the tenant; a snapshot without a tenant cannot address a journal
    /// and throws scope_mismatch.
    /// </summary>
    private static CoreDataScope Scope(CoreSnapshot s) => new(s.Credentials.User.Id, s.TenantId ?? throw new CoreApiException("scope_mismatch"));

    /// <summary>
    /// A fresh snapshot must match the caller's scope, permission stamp and token, so a snapshot
    /// taken before a sign-out or permission change fails as stale_session; the role check then
    /// uses the caller's snapshot.
    /// </summary>
    private async Task Guard(CoreSnapshot s, CancellationToken ct)
    {
        await session.ValidateAsync(s, ct);
        var current = await session.SnapshotAsync(ct);
        if (current.Scope != s.Scope || current.PermissionStamp != s.PermissionStamp || current.Credentials.Token != s.Credentials.Token)
            throw new CoreApiException("stale_session");
        if (!CanOpen(s)) throw new CoreApiException("forbidden", 403);
    }

    public async Task<CoreTelegramJournal> LoadAsync(CoreSnapshot s, CancellationToken ct = default)
    {
        await Guard(s, ct);
        var scope = Scope(s);
        // TryAdd returns true only on this instance's first load of the scope, and only then does
        // the Sending-to-Error recovery below run.
        var recover = openedScopes.TryAdd(scope.DirectoryKey, true);
        var cutoff = Cutoff(time.GetUtcNow());
        // A single store update drops Sent rows older than the cutoff and, when recovering, marks
        // Sending rows as attempted with telegram_delivery_unknown, because an interrupted send
        // may or may not have reached Telegram.
        var result = await store.UpdateAsync(scope, j => j with
        {
            Items = j.Items.Where(i => i.Status != CoreTelegramStatus.Sent || i.CreatedAt >= cutoff)
                .Select(i => recover && i.Status == CoreTelegramStatus.Sending ? i with { Status = CoreTelegramStatus.Error, ErrorCode = "telegram_delivery_unknown", Attempted = true } : i).ToArray()
        }, ct);
        await Guard(s, ct); // CH-OUT-10: never return handles after SignOut/account/tenant/permission change.
        return result;
    }

    public async Task ConfirmedAsync(CoreSnapshot snapshot, CoreOrderIntent intent, CancellationToken ct = default)
    {
        await Guard(snapshot, ct);
        // Unconfirmed intents and intents from another scope are ignored silently rather than
        // rejected.
        if (intent.State != CoreIntentState.Confirmed || intent.Scope != Scope(snapshot)) return;
        intent.Validate();
        // checkout and convert share order_saved; only order_confirmed goes to the crew channel
        // and the rest go to admins, which matches the keys InitializeAsync rebuilds.
        var evt = intent.Operation switch { "checkout" or "convert" => "order_saved", "confirm" => "order_confirmed", "complete" => "order_completed", _ => null };
        if (evt is null) return;
        var channel = evt == "order_confirmed" ? "crew" : "admins";
        // Example: command abc confirming an order gives the key abc/order_confirmed/crew, and
        // that key is queued at most once per journal.
        var key = $"{intent.CommandId}/{evt}/{channel}";
        await store.UpdateAsync(Scope(snapshot), j =>
        {
            // The duplicate check runs inside the store update, so it sees the journal as stored
            // at write time rather than an earlier read.
            if (j.HandledSources.Contains(key)) return j;
            // The row id is the first 16 bytes of a SHA-256 over scope, device id and key, read as
            // a Guid, so replaying the same confirmation on the same device yields the same id.
            var rowId = new Guid(SHA256.HashData(Encoding.UTF8.GetBytes($"{snapshot.Scope}/{j.DeviceId}/{key}")).AsSpan(0, 16)).ToString();
            return j with
            {
                Items = [.. j.Items, new(rowId, j.DeviceId, intent.CommandId, intent.OrderId, evt, channel, time.GetUtcNow(), CoreTelegramStatus.Queued, null, null, null, false, false, false, false, null)],
                HandledSources = [.. j.HandledSources, key]
            };
        }, ct);
        await Guard(snapshot, ct);
    }

    public async Task EnqueueDocumentAsync(CoreSnapshot snapshot, string sourceCommandId, string orderId, string jobId, CoreTelegramDocument document, CancellationToken ct = default)
    {
        await Guard(snapshot, ct);
        document.Validate();
        CoreOrderIntent.Id(sourceCommandId);
        CoreOrderIntent.Id(orderId);
        // The job id must be a hyphenated Guid in "D" format, because it becomes the row id
        // directly.
        if (!Guid.TryParseExact(jobId, "D", out _)) throw new CoreApiException("invalid_identifier");
        // Including the file id and type lets one command queue several documents, while the same
        // file and type are queued only once.
        var key = $"{sourceCommandId}/document_issued/admins/{document.FileId}/{document.Type}";
        await store.UpdateAsync(Scope(snapshot), j =>
        {
            if (j.HandledSources.Contains(key))
            {
                // A repeat call is accepted only if it names the same job id and an equal
                // document; any mismatch throws document_pending_changed instead of quietly
                // keeping the first row.
                if (j.Items.Any(i => i.SourceKey == key && (i.Id != jobId || i.Document != document))) throw new CoreApiException("document_pending_changed");
                return j;
            }
            return j with
            {
                Items = [.. j.Items, new(jobId, j.DeviceId, sourceCommandId, orderId, "document_issued", "admins", time.GetUtcNow(), CoreTelegramStatus.Queued, null, null, null, false, false, false, false, document)],
                HandledSources = [.. j.HandledSources, key]
            };
        }, ct);
        await Guard(snapshot, ct);
    }

    /// <summary>
    /// Uses the same mapping as ConfirmedAsync, so keys rebuilt from stored intents match the ones
    /// ConfirmedAsync writes.
    /// </summary>
    private static string? Event(CoreOrderIntent i) => i.Operation switch { "checkout" or "convert" => "order_saved", "confirm" => "order_confirmed", "complete" => "order_completed", _ => null };

    public async Task InitializeAsync(CoreSnapshot snapshot, ICoreOrderIntentStore orders, CancellationToken ct = default)
    {
        await Guard(snapshot, ct);
        var existing = await orders.ListAsync(Scope(snapshot), ct);
        // Runs once per journal. Every intent already confirmed at that point is marked handled
        // without queuing a row, so confirmations older than the journal are not sent; Distinct
        // removes keys that were already present.
        await store.UpdateAsync(Scope(snapshot), j => j.Initialized ? j : j with
        {
            Initialized = true,
            HandledSources = [.. j.HandledSources.Concat(existing.Where(i => i.State == CoreIntentState.Confirmed && Event(i) is not null)
                .Select(i => $"{i.CommandId}/{Event(i)}/{(Event(i) == "order_confirmed" ? "crew" : "admins")}")).Distinct()]
        }, ct);
    }

    /// <summary>
    /// Optional hook that BeforeSendAsync awaits, when it is set, before its own guard.
    /// </summary>
    public Func<CoreSnapshot, CancellationToken, Task>? InitializeBeforeSend { get; set; }

    public async Task BeforeSendAsync(CoreSnapshot snapshot, CoreOrderIntent intent, CancellationToken ct)
    {
        if (InitializeBeforeSend is not null) await InitializeBeforeSend(snapshot, ct);
        await Guard(snapshot, ct);
    }

    // Foreground recovery uses the same deterministic keys as ConfirmedAsync; old journals cannot duplicate.
    public async Task RecoverAsync(CoreSnapshot snapshot, ICoreOrderIntentStore orders, CancellationToken ct = default)
    {
        // Initialization runs first, so on a fresh journal every confirmed intent is already
        // marked handled and the replay queues only confirmations whose keys an initialized
        // journal lacks.
        await InitializeAsync(snapshot, orders, ct);
        foreach (var intent in await orders.ListAsync(Scope(snapshot), ct))
            if (intent.State == CoreIntentState.Confirmed) await ConfirmedAsync(snapshot, intent, ct);
        await Guard(snapshot, ct);
    }

    public async Task<CoreTelegramCapabilities> CapabilitiesAsync(CoreSnapshot s, CancellationToken ct = default)
    {
        await Guard(s, ct);
        // The transport call sits between two guards, so capabilities fetched while the session
        // changed are not returned.
        var result = await wire.CapabilitiesAsync(s, ct);
        await Guard(s, ct);
        return result;
    }

    public async Task ProcessAsync(CoreSnapshot s, CancellationToken ct = default)
    {
        await Guard(s, ct);
        // Gates is static, so all instances share one semaphore per scope key, which serializes
        // ProcessAsync and RetryAsync for that scope.
        var gate = Gates.GetOrAdd(Scope(s).DirectoryKey, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct);
        try
        {
            var rows = (await LoadAsync(s, ct)).Items;
            // Capabilities are fetched only for a writable service with at least one Queued row;
            // otherwise they stay null and the Queued part of the batch is empty.
            var capabilities = s.Context.Organization!.Service.CanWrite && rows.Any(i => i.Status == CoreTelegramStatus.Queued)
                ? await CapabilitiesAsync(s, ct) : null;
            // Reconciliation candidates are rows still Sending plus errors whose delivery is
            // unknown, oldest first.
            var due = rows.Where(i => i.Status == CoreTelegramStatus.Sending || i.Status == CoreTelegramStatus.Error && i.ErrorCode == "telegram_delivery_unknown").OrderBy(i => i.CreatedAt).ToArray();
            // Example with 25 due rows: passes start at 0, 10 and 20. The third takes rows 20 to
            // 24 and wraps to rows 0 to 4, and the stored 30 modulo 25 makes the next pass start
            // at 5.
            var offset = due.Length == 0 ? 0 : reconciliationOffsets.GetOrAdd(Scope(s).DirectoryKey, 0) % due.Length;
            // The batch holds up to ten deliverable Queued rows plus up to ten reconciliation
            // rows, so a backlog of one kind cannot crowd out the other.
            IEnumerable<CoreTelegramItem> batch = [
                .. rows.Where(i => i.Status == CoreTelegramStatus.Queued && capabilities is { Configured: true, Enabled: true } && capabilities.Channels.Contains(i.Channel)).OrderBy(i => i.CreatedAt).Take(10),
                .. due.Skip(offset).Concat(due.Take(offset)).Take(10),
            ];
            reconciliationOffsets[Scope(s).DirectoryKey] = offset + 10;
            foreach (var item in batch)
            {
                // Cancellation and the session are checked before each row, so a long batch stops
                // as soon as either changes.
                ct.ThrowIfCancellationRequested();
                await Guard(s, ct);
                // The write and capability checks apply only to Queued rows not yet attempted;
                // attempted Queued rows and reconciliation rows go straight to Exchange.
                if (item.Status == CoreTelegramStatus.Queued && !item.Attempted)
                {
                    if (!s.Context.Organization!.Service.CanWrite) continue; // leave for a writable session.
                    capabilities ??= await CapabilitiesAsync(s, ct);
                    if (!capabilities.Configured || !capabilities.Enabled || !capabilities.Channels.Contains(item.Channel)) continue;
                }
                await Exchange(s, item, false, ct);
            }
        }
        finally { gate.Release(); }
    }

    public async Task RetryAsync(CoreSnapshot s, string id, bool acknowledgePossibleDuplicate, CancellationToken ct = default)
    {
        await Guard(s, ct);
        // The retry needs both a writable service and an explicit acknowledgement, because it may
        // deliver a message Telegram already received.
        if (!s.Context.Organization!.Service.CanWrite) throw new CoreApiException("service_read_only");
        if (!acknowledgePossibleDuplicate) throw new CoreApiException("telegram_retry_ack_required");
        var gate = Gates.GetOrAdd(Scope(s).DirectoryKey, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct);
        try
        {
            // The journal is read directly instead of through LoadAsync, so no pruning or recovery
            // happens here.
            var current = await store.ReadAsync(Scope(s), ct);
            var queueItem = current.Items.SingleOrDefault(x => x.Id == id) ?? throw new CoreApiException("telegram_job_missing");
            // Retrying a Sent row does nothing; only Error rows can be retried, and any other
            // status throws telegram_job_busy.
            if (queueItem.Status == CoreTelegramStatus.Sent) return;
            if (queueItem.Status != CoreTelegramStatus.Error) throw new CoreApiException("telegram_job_busy");
            // An existing RetryId, together with its RetryAttempted flag, is kept only while its
            // outcome is uncertain; otherwise a new id with RetryAttempted false starts a fresh
            // retry.
            queueItem = queueItem with { RetryId = queueItem.RetryId is not null && queueItem.RetryUncertain ? queueItem.RetryId : Guid.NewGuid().ToString(), RetryAttempted = queueItem.RetryId is not null && queueItem.RetryUncertain && queueItem.RetryAttempted };
            // The row is stored before the exchange, so the retry id persists even if the exchange
            // is interrupted.
            await Replace(s, queueItem, ct);
            await Exchange(s, queueItem, queueItem.RemoteExists, ct, true);
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Uses CancellationToken.None so the row is still marked after the caller cancels, and
    /// swallows every failure, including a stale session or a missing row.
    /// </summary>
    private async Task MarkUnknown(CoreSnapshot s, CoreTelegramItem item)
    {
        try
        {
            await Guard(s, CancellationToken.None);
            await Replace(s, item with { Status = CoreTelegramStatus.Error, ErrorCode = "telegram_delivery_unknown" }, CancellationToken.None);
        }
        catch { }
    }

    // CH-OUT-7: a missing expected row is not an upsert.
    private async Task Replace(CoreSnapshot s, CoreTelegramItem item, CancellationToken ct)
    {
        await Guard(s, ct);
        await store.UpdateAsync(Scope(s), j =>
        {
            if (!j.Items.Any(x => x.Id == item.Id)) throw new CoreApiException("telegram_job_missing");
            // Swaps in the row with the same id at its existing position, so journal order is
            // unchanged.
            return j with { Items = j.Items.Select(x => x.Id == item.Id ? item : x).ToArray() };
        }, ct);
        await Guard(s, ct);
    }

    public static CoreTelegramItem Parse(CoreTelegramItem item, System.Text.Json.JsonElement receipt)
    {
        // The receipt must carry exactly these twelve fields, plus document when the row has one.
        var fields = new[] { "id", "deviceId", "sourceCommandId", "orderId", "event", "channel", "status", "errorCode", "createdAt", "updatedAt", "attempt", "text" }
            .Concat(item.Document is null ? [] : new[] { "document" }).ToArray();
        // The count, distinct-name and membership checks together reject missing, repeated and
        // unknown properties.
        if (receipt.ValueKind != System.Text.Json.JsonValueKind.Object || receipt.EnumerateObject().Count() != fields.Length
            || receipt.EnumerateObject().Select(p => p.Name).Distinct().Count() != fields.Length
            || receipt.EnumerateObject().Any(p => !fields.Contains(p.Name)))
            throw new CoreApiException("invalid_receipt");
        string S(string key) => receipt.GetProperty(key) is { ValueKind: System.Text.Json.JsonValueKind.String } p ? p.GetString()! : throw new CoreApiException("invalid_receipt");
        // A timestamp must have seconds, at most seven fractional digits and a Z or ±hh:mm offset,
        // and it must also parse under the invariant culture.
        static bool Date(string value) => Regex.IsMatch(value, @"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}(?:\.\d{1,7})?(?:Z|[+-]\d{2}:\d{2})$")
            && DateTimeOffset.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _);
        // The identity fields must echo the row exactly, so a receipt for another row or device is
        // rejected.
        if (S("id") != item.Id || S("deviceId") != item.DeviceId || S("sourceCommandId") != item.SourceCommandId || S("orderId") != item.OrderId || S("event") != item.Event || S("channel") != item.Channel)
            throw new CoreApiException("invalid_receipt");
        // attempt must be a JSON number that fits in Int32 and is at least 1.
        if (receipt.GetProperty("attempt") is not { ValueKind: System.Text.Json.JsonValueKind.Number } attemptValue || !attemptValue.TryGetInt32(out var attempt) || attempt < 1
            || !Date(S("createdAt")) || !Date(S("updatedAt"))) throw new CoreApiException("invalid_receipt");
        var text = S("text"); if (string.IsNullOrWhiteSpace(text) || text.Length > 4096) throw new CoreApiException("invalid_receipt");
        // A receipt may report sent, sending or error, but never queued.
        var status = S("status") switch { "sent" => CoreTelegramStatus.Sent, "sending" => CoreTelegramStatus.Sending, "error" => CoreTelegramStatus.Error, _ => throw new CoreApiException("invalid_receipt") };
        var error = receipt.GetProperty("errorCode");
        string? code = null;
        // When the status is error, errorCode must be one of the four listed codes; for any other
        // status it must be JSON null.
        if (status == CoreTelegramStatus.Error)
        {
            code = S("errorCode");
            if (code is not ("telegram_delivery_unknown" or "telegram_rejected" or "telegram_not_configured" or "telegram_source_unavailable")) throw new CoreApiException("invalid_receipt");
        }
        else if (error.ValueKind != System.Text.Json.JsonValueKind.Null) throw new CoreApiException("invalid_receipt");
        if (item.Document is not null)
        {
            // The document must be an object with exactly these five names and an Int64 byteSize,
            // and after its own validation it must equal the row's document.
            if (receipt.GetProperty("document") is not { ValueKind: System.Text.Json.JsonValueKind.Object } d || d.EnumerateObject().Count() != 5
                || d.EnumerateObject().Select(p => p.Name).Distinct().Count() != 5 || d.EnumerateObject().Any(p => !new[] { "fileId", "type", "filename", "sha256", "byteSize" }.Contains(p.Name))) throw new CoreApiException("invalid_receipt");
            string T(string k) => d.GetProperty(k) is { ValueKind: System.Text.Json.JsonValueKind.String } p ? p.GetString()! : throw new CoreApiException("invalid_receipt");
            if (d.GetProperty("byteSize") is not { ValueKind: System.Text.Json.JsonValueKind.Number } size || !size.TryGetInt64(out var byteSize))
                throw new CoreApiException("invalid_receipt");
            var doc = new CoreTelegramDocument(T("fileId"), T("type"), T("filename"), T("sha256"), byteSize);
            doc.Validate();
            if (doc != item.Document) throw new CoreApiException("invalid_receipt");
        }
        // An accepted receipt marks the row as known remotely and clears retry uncertainty; all
        // other fields keep the row's values.
        return item with { Status = status, Text = text, RemoteExists = true, RetryUncertain = false, ErrorCode = code };
    }

    /// <summary>
    /// Static, so every outbox instance in the process shares one semaphore per scope directory
    /// key.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new();
}
