/*
 * Keeps a journal entry for each finished PDF and drives it through pinning the order revision,
 * uploading to Core, issuing it on the order and queuing a Telegram document, recording each step
 * through the store so a later call resumes rather than repeats it. CorePdfRelayPending is the
 * journal entry, and its Validate checks both its contents and the order in which its step flags
 * may be set. CorePdfRelay serializes work per data scope, built from the user id and tenant id,
 * and repeats access checks after every awaited remote call. Each update goes through Change,
 * which compares against the stored revision and identity keys. Upload and issuance replies are
 * compared field by field with the entry before they count.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

namespace FuneralCRM.Application.CoreApi;

/// <summary>
/// Progress is read from the fields: a non-null Revision means the revision is pinned, a non-null
/// FileId means the upload is confirmed, then IssueAttempted and Issued follow. StoreRevision is
/// the store's version counter, passed back on every update and on removal.
/// </summary>
public sealed record CorePdfRelayPending(
    string Id,
    string OrderId,
    string Type,
    string Filename,
    byte[] Bytes,
    string Sha256,
    string UploadId,
    string IssueId,
    string JobId,
    int? Revision = null,
    string? FileId = null,
    bool IssueAttempted = false,
    bool RevisionConflict = false,
    long StoreRevision = 0,
    bool Issued = false)
{
    public void Validate()
    {
        // Shape checks: all keys are dashed GUIDs, the PDF is 5 bytes to 15 MiB and starts with
        // "%PDF-", and its lowercase hex SHA-256 equals Sha256. Any failure is reported as a
        // corrupt journal.
        if (!Guid.TryParseExact(Id, "D", out _) || !Guid.TryParseExact(UploadId, "D", out _)
            || !Guid.TryParseExact(IssueId, "D", out _) || !Guid.TryParseExact(JobId, "D", out _)
            || Revision is < 0 || StoreRevision < 0 || (FileId is not null && !Guid.TryParseExact(FileId, "D", out _))
            || Bytes is null || Bytes.Length is < 5 or > 15 * 1024 * 1024
            || !Bytes.AsSpan().StartsWith("%PDF-"u8)
            || Convert.ToHexString(SHA256.HashData(Bytes)).ToLowerInvariant() != Sha256)
            throw new CoreApiException("document_journal_corrupt");
        // Step order: an uploaded FileId needs a pinned Revision, an issue attempt needs both, a
        // conflict can only follow an attempt, and Issued needs all of them and no conflict. For
        // example, a FileId with a null Revision is rejected.
        if (IssueAttempted && (FileId is null || Revision is null)
            || (FileId is not null && Revision is null)
            || RevisionConflict && !IssueAttempted
            || Issued && (!IssueAttempted || FileId is null || Revision is null || RevisionConflict))
            throw new CoreApiException("document_journal_corrupt");
        CoreOrderIntent.Id(OrderId);
        // Also applies the Telegram descriptor's own validation to the type, filename, hash and
        // length.
        new CoreTelegramDocument(FileId ?? Guid.Empty.ToString(), Type, Filename, Sha256, Bytes.Length).Validate();
    }
}

// CorePdfRelay turns a verified finished PDF into two independent durable
// effects. Telegram text is not dispatched until Core upload and issuance are
// backend-verified; one stable key of each operation permits safe retry.
public sealed class CorePdfRelay(
    CoreApiSession session,
    ICorePdfRelayStore store,
    ICorePdfRelayWire wire,
    CoreTelegramOutbox outbox)
{
    // Registries are retained indefinitely; do not evict at an arbitrary cap.
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new();

    /// <summary>
    /// Throws scope_mismatch when the snapshot has no tenant.
    /// </summary>
    private static CoreDataScope Scope(CoreSnapshot s) => new(
        s.Credentials.User.Id,
        s.TenantId ?? throw new CoreApiException("scope_mismatch"));
    /// <summary>
    /// Base access check: the session must validate, an organization must be present, and the role
    /// must pass both the order-file and outbox visibility checks.
    /// </summary>
    private async Task Guard(CoreSnapshot s, CancellationToken ct)
    {
        await session.ValidateAsync(s, ct);
        var o = s.Context.Organization ?? throw new CoreApiException("scope_mismatch");
        if (!CoreOrderFiles.CanSee(o.Role, o.Perms) || !CoreTelegramOutbox.CanOpen(s))
            throw new CoreApiException("forbidden", 403);
    }
    /// <summary>
    /// Write access adds a session check and a writable service. Every type except contract and
    /// contract_signed also needs canSeeFinancials.
    /// </summary>
    private async Task Writable(CoreSnapshot s, string type, CancellationToken ct)
    {
        await Guard(s, ct);
        CoreAmendmentBase.RequireSession(s);
        var o = s.Context.Organization!;
        if (!o.Service.CanWrite) throw new CoreApiException("service_read_only");
        if (type is not ("contract" or "contract_signed") && !o.Perms.Contains("canSeeFinancials"))
            throw new CoreApiException("forbidden", 403);
    }
    /// <summary>
    /// One semaphore per directory key serializes relays within a scope. Access is checked again
    /// after the wait, because the session may change while queued.
    /// </summary>
    private async Task<T> Locked<T>(CoreSnapshot s, Func<Task<T>> action, CancellationToken ct)
    {
        await Guard(s, ct);
        var gate = Gates.GetOrAdd(Scope(s).DirectoryKey, _ => new(1, 1));
        await gate.WaitAsync(ct);
        try { await Guard(s, ct); return await action(); } finally { gate.Release(); }
    }
    /// <summary>
    /// Unlocked read. An entry is returned only if the caller may write its type; otherwise
    /// Writable throws.
    /// </summary>
    public async Task<CorePdfRelayPending?> PendingAsync(CoreSnapshot s, CancellationToken ct = default)
    {
        await Guard(s, ct);
        var pending = await store.ReadAsync(Scope(s), ct);
        await Guard(s, ct);
        if (pending is not null) await Writable(s, pending.Type, ct);
        return pending;
    }
    public Task StartAsync(
        CoreSnapshot s, string orderId, string type, string filename, byte[] pdf,
        CancellationToken ct = default) => Locked(s, async () =>
    {
        await Writable(s, type, ct);
        // The PDF is copied before hashing. Fresh GUIDs serve as the entry id and as the retry
        // keys for upload, issuance and the Telegram job.
        var pending = new CorePdfRelayPending(Guid.NewGuid().ToString(),
            orderId, type, filename, pdf.ToArray(),
            Convert.ToHexString(SHA256.HashData(pdf)).ToLowerInvariant(),
            Guid.NewGuid().ToString(), Guid.NewGuid().ToString(), Guid.NewGuid().ToString());
        pending.Validate();
        // Resume continues from the entry the store returns, which carries its StoreRevision.
        var stored = await store.PrepareAsync(Scope(s), pending, ct);
        await Resume(s, stored, ct);
        return null as object;
    }, ct);
    public Task ResumeAsync(CoreSnapshot s, CancellationToken ct = default) =>
        Locked(s, async () =>
    {
        var pending = await store.ReadAsync(Scope(s), ct);
        // Does nothing when no entry is pending.
        if (pending is not null) await Resume(s, pending, ct);
        return null as object;
    }, ct);
    public Task RefreshRevisionAsync(CoreSnapshot s, CancellationToken ct = default) =>
        Locked(s, async () =>
    {
        var pending = await store.ReadAsync(Scope(s), ct)
            ?? throw new CoreApiException("document_pending_missing");
        await Writable(s, pending.Type, ct);
        // Allowed only after an issuance conflict has been recorded.
        if (!pending.RevisionConflict) throw new CoreApiException("document_pending_unknown");
        var revision = await wire.RevisionAsync(s, pending.OrderId, ct);
        await Guard(s, ct);
        // The changed order is now the proof/target. Upload is intentionally
        // skipped; an upload attempt whose confirmation was lost has no Core
        // owner and may expire, so reusing it could yield issuance.file_unavailable.
        pending = await Change(s, pending, old => old with
        {
            Revision = revision,
            IssueId = Guid.NewGuid().ToString(),
            JobId = Guid.NewGuid().ToString(),
            IssueAttempted = false,
            RevisionConflict = false
        }, ct);
        await Resume(s, pending, ct);
        return null as object;
    }, ct);
    /// <summary>
    /// Each step is stored through Change before the next one starts, so a rerun after a failure
    /// skips every step already confirmed.
    /// </summary>
    private async Task Resume(CoreSnapshot s, CorePdfRelayPending pending, CancellationToken ct)
    {
        pending.Validate();
        await Writable(s, pending.Type, ct);
        if (pending.RevisionConflict) throw new CoreApiException("document_revision_conflict", 409);
        if (pending.Revision is null)
        {
            // The revision is read once and pinned. The issuance reply must then report the next
            // revision.
            var revision = await wire.RevisionAsync(s, pending.OrderId, ct);
            await Guard(s, ct);
            pending = await Change(s, pending, old => old with { Revision = revision }, ct);
        }
        if (pending.FileId is null)
        {
            // The reply counts only after UploadReceipt matches it against the entry.
            var upload = await wire.UploadAsync(s, pending, ct);
            await Guard(s, ct);
            var fileId = UploadReceipt(s, pending, upload);
            pending = await Change(s, pending, old => old with { FileId = fileId }, ct);
        }
        CoreTelegramDocument descriptor;
        if (pending.Issued)
        {
            descriptor = new(pending.FileId!, pending.Type, pending.Filename,
                pending.Sha256, pending.Bytes.Length);
        }
        else
        {
            JsonElement? receipt = null;
            // If an earlier issue call was made, the outcome is looked up first, so a call whose
            // reply was lost is not blindly repeated.
            if (pending.IssueAttempted)
            {
                receipt = await wire.ProofAsync(s, pending, ct);
                await Guard(s, ct);
            }
            if (receipt is null)
            {
                // The attempt is recorded before the call, so a crash during it leads the next run
                // to the proof lookup.
                pending = await Change(s, pending, old => old with { IssueAttempted = true }, ct);
                try
                {
                    receipt = await wire.IssueAsync(s, pending, ct);
                    await Guard(s, ct);
                }
                catch (CoreApiException error) when (
                    error.Status == 409 && error.Code == "issuance_revision_conflict")
                {
                    // Records the conflict and rethrows. Resume then refuses with 409 until
                    // RefreshRevisionAsync pins the newer revision.
                    await Guard(s, ct);
                    await store.MarkFirstRevisionConflictAsync(Scope(s), pending, ct);
                    throw;
                }
            }
            // By this point receipt is set by the proof lookup or by the issue call.
            descriptor = IssuanceReceipt(s, pending, receipt.Value);
            pending = await Change(s, pending, old => old with { Issued = true }, ct);
        }
        // Queued under IssueId and JobId. The entry is removed only after this succeeds, and only
        // if its StoreRevision is unchanged.
        await outbox.EnqueueDocumentAsync(
            s, pending.IssueId, pending.OrderId, pending.JobId, descriptor, ct);
        await Guard(s, ct);
        await store.RemoveAsync(
            Scope(s), pending.Id, pending.IssueId, pending.JobId, pending.StoreRevision, ct);
        await Guard(s, ct);
    }
    /// <summary>
    /// Compare-and-update: the store matches StoreRevision, and the callback throws
    /// document_pending_changed if identity keys differ or an already-pinned Revision or FileId
    /// changed.
    /// </summary>
    private Task<CorePdfRelayPending> Change(
        CoreSnapshot s, CorePdfRelayPending expected, Func<CorePdfRelayPending, CorePdfRelayPending> update,
        CancellationToken ct) => store.UpdateAsync(Scope(s), expected.Id, expected.StoreRevision,
        old => {
            if (old.IssueId != expected.IssueId || old.JobId != expected.JobId || old.UploadId != expected.UploadId
                || old.Sha256 != expected.Sha256
                || (expected.Revision is not null && old.Revision != expected.Revision)
                || (expected.FileId is not null && old.FileId != expected.FileId))
                throw new CoreApiException("document_pending_changed");
            return update(old);
        }, ct);
    /// <summary>
    /// The value must be an object holding this key as a JSON string.
    /// </summary>
    private static string String(JsonElement r, string key)
    {
        if (r.ValueKind != JsonValueKind.Object || !r.TryGetProperty(key, out var v)
            || v.ValueKind != JsonValueKind.String)
            throw new CoreApiException("invalid_document_receipt");
        return v.GetString()!;
    }
    /// <summary>
    /// Only values that fit an Int64 pass; 1.5 or an out-of-range number is rejected.
    /// </summary>
    private static long Number(JsonElement r, string key)
    {
        if (!r.TryGetProperty(key, out var v) || v.ValueKind != JsonValueKind.Number
            || !v.TryGetInt64(out var value)) throw new CoreApiException("invalid_document_receipt");
        return value;
    }
    /// <summary>
    /// The reply must name this tenant, the orders kind, a PDF with the same filename, hash and
    /// size, and a content path built from the tenant and the returned file id.
    /// </summary>
    public static string UploadReceipt(CoreSnapshot s, CorePdfRelayPending p, JsonElement r)
    {
        var fileId = String(r, "id");
        if (!Guid.TryParseExact(fileId, "D", out _) || String(r, "tenantId") != s.TenantId
            || String(r, "kind") != "orders" || String(r, "filename") != p.Filename
            || String(r, "contentType") != "application/pdf" || String(r, "sha256") != p.Sha256
            || Number(r, "byteSize") != p.Bytes.Length
            || String(r, "contentPath") != $"/v1/tenants/{s.TenantId}/files/{fileId}/content")
            throw new CoreApiException("invalid_document_receipt");
        return fileId;
    }
    public static CoreTelegramDocument IssuanceReceipt(CoreSnapshot s, CorePdfRelayPending p, JsonElement r)
    {
        // The revision must be the pinned one plus one, so a pinned 7 requires 8. With no pinned
        // revision, every reply fails. The issuer must be the current user, and sourceCommandId
        // must equal IssueId.
        if (String(r, "tenantId") != s.TenantId || String(r, "orderId") != p.OrderId
            || String(r, "fileId") != p.FileId || String(r, "sourceCommandId") != p.IssueId
            || String(r, "type") != p.Type || String(r, "origin") != "imported_pdf"
            || String(r, "signatureVerification") != "not_verified"
            || Number(r, "revision") != (p.Revision is null ? null : (long?)(p.Revision.Value + 1))
            || String(r, "issuedBy") != s.Credentials.User.Id || String(r, "filename") != p.Filename
            || String(r, "sha256") != p.Sha256 || Number(r, "byteSize") != p.Bytes.Length)
            throw new CoreApiException("invalid_document_receipt");
        var document = new CoreTelegramDocument(p.FileId!, p.Type, p.Filename, p.Sha256, p.Bytes.Length);
        document.Validate();
        return document;
    }
    /// <summary>
    /// Maps error codes to Russian user text. Anything unrecognized, including exceptions that are
    /// not CoreApiException, gets the generic text pointing to «Исходящие».
    /// </summary>
    public static string Message(Exception error) => (error as CoreApiException)?.Code switch
    {
        "document_revision_conflict" or "issuance_revision_conflict" =>
            "В заказ уже добавлены другие документы. Откройте «Исходящие», чтобы подтвердить добавление подготовленной копии.",
        "document_pending_changed" => "Есть незавершённая отправка PDF. Продолжите её в разделе «Исходящие».",
        "forbidden" or "service_read_only" => "Нет права на отправку этого документа. Проверьте доступ к заказу.",
        _ => "Подготовка отправки не подтверждена. Откройте «Исходящие» для проверки или повтора."
    };
}
