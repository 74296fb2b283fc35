/*
 * Keeps one pending PDF relay record per data scope as a protected JSON envelope in a single file.
 * Every public method runs inside Locked, so its load, checks and save happen as one step.
 * PrepareAsync creates the record at StoreRevision 1 or returns the matching stored one.
 * UpdateAsync and MarkFirstRevisionConflictAsync rewrite the record and raise StoreRevision by
 * one, and RemoveAsync deletes it. Callers pass back the revision or fields they last saw, and a
 * mismatch raises document_pending_changed.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using FuneralCRM.Application.CoreApi;
using FuneralCRM.Persistence.Authentication;

namespace FuneralCRM.Persistence.CoreApi;

public sealed class CorePdfRelayStore(string root, ISessionDataProtector protector)
    : ICorePdfRelayStore
{
    /// <summary>
    /// Static, so every store instance in the process shares one semaphore per full file path.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new();
    private readonly string directory = Path.GetFullPath(root);

    private string PathFor(CoreDataScope scope) =>
        Path.Combine(scope.DirectoryUnder(directory), "pdf-relay.v1.bin");

    private async Task<T> Locked<T>(
        CoreDataScope scope, Func<Task<T>> action, CancellationToken ct)
    {
        var path = PathFor(scope);
        var gate = Gates.GetOrAdd(path, _ => new SemaphoreSlim(1, 1));
        // The semaphore orders tasks within this process and the .lock file orders processes. The
        // semaphore is taken first, so in this process only its holder waits on the file lock.
        await gate.WaitAsync(ct);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await using var fileLock = await Lock(path + ".lock", ct);
            return await action();
        }
        finally { gate.Release(); }
    }

    private static async Task<FileStream> Lock(
        string path, CancellationToken ct)
    {
        // Attempts 0 to 99 catch an IOException, such as a lock file held elsewhere, and wait 50
        // ms each, about 5 seconds in all. The IOException on attempt 100 reaches the caller.
        for (var attempt = 0; ; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                return new FileStream(
                    path, FileMode.OpenOrCreate, FileAccess.ReadWrite,
                    FileShare.None);
            }
            catch (IOException) when (attempt < 100)
            {
                await Task.Delay(50, ct);
            }
        }
    }

    private async Task<CorePdfRelayPending?> Load(
        CoreDataScope scope, CancellationToken ct)
    {
        var path = PathFor(scope);
        if (!File.Exists(path)) return null;
        // 3*1024*1024*8 is 25,165,824 bytes, and a larger file is rejected before it is read into
        // memory.
        const int maxBytes = 3 * 1024 * 1024 * 8;
        if (new FileInfo(path).Length > maxBytes)
            throw new CoreApiException("document_journal_corrupt");
        try
        {
            // Only a JsonException is turned into document_journal_corrupt here; exceptions from
            // the protector pass through unchanged.
            var plain = await protector.UnprotectAsync(
                await File.ReadAllBytesAsync(path, ct), ct);
            var value = JsonSerializer.Deserialize<Envelope>(plain);
            // Version and scope travel inside the protected bytes, so a file whose envelope names
            // another scope is refused.
            if (value is null || value.Version != 1 || value.Scope != scope)
                throw new CoreApiException("document_journal_corrupt");
            value.Pending.Validate();
            // PrepareAsync saves revision 1 and later writes only raise it, so a stored value
            // below 1 counts as corruption.
            if (value.Pending.StoreRevision < 1)
                throw new CoreApiException("document_journal_corrupt");
            return value.Pending;
        }
        catch (JsonException) { throw new CoreApiException("document_journal_corrupt"); }
    }

    private async Task Save(
        CoreDataScope scope, CorePdfRelayPending value, CancellationToken ct)
    {
        value.Validate();
        var path = PathFor(scope);
        var protectedBytes = await protector.ProtectAsync(JsonSerializer.SerializeToUtf8Bytes(
            new Envelope(1, scope, value)), ct);
        // A GUID in the temp name together with CreateNew keeps two writers from sharing a temp
        // file.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var stream = new FileStream(
                temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                await stream.WriteAsync(protectedBytes, ct);
                await stream.FlushAsync(ct);
                // Flush(true) asks the OS to write the bytes to disk before the move makes this
                // file the record.
                stream.Flush(true);
            }
            // The move replaces the old record in one step. If anything before it throws, the
            // finally block removes the temp file and the previous record stays.
            File.Move(temp, path, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    public Task<CorePdfRelayPending?> ReadAsync(
        CoreDataScope scope, CancellationToken ct)
        => Locked(scope, () => Load(scope, ct), ct);

    public Task<CorePdfRelayPending> PrepareAsync(
        CoreDataScope scope, CorePdfRelayPending value, CancellationToken ct)
        => Locked(scope, async () =>
        {
            // Repeating PrepareAsync with the same OrderId, Type, Filename and Sha256 returns the
            // stored record, with its saved progress, instead of resetting it.
            var existing = await Load(scope, ct);
            if (existing is not null)
            {
                if (existing.OrderId != value.OrderId
                    || existing.Type != value.Type
                    || existing.Filename != value.Filename
                    || existing.Sha256 != value.Sha256)
                    throw new CoreApiException("document_pending_changed");
                return existing;
            }
            var created = value with { StoreRevision = 1 };
            await Save(scope, created, ct);
            return created;
        }, ct);

    public Task<CorePdfRelayPending> UpdateAsync(
        CoreDataScope scope, string id, long expectedStoreRevision,
        Func<CorePdfRelayPending, CorePdfRelayPending> update,
        CancellationToken ct)
        => Locked(scope, async () =>
        {
            var current = await Load(scope, ct) ?? throw new CoreApiException(
                "document_pending_missing");
            // This is an optimistic check: an expected revision of 3 against a stored 3 passes,
            // and the record is saved as 4.
            if (current.Id != id || current.StoreRevision != expectedStoreRevision)
                throw new CoreApiException("document_pending_changed");
            var next = update(current);
            // The callback must leave StoreRevision and the identity fields unchanged. FileId may
            // go from null to a value, but once set it cannot change, and Bytes must keep its
            // length.
            if (next.StoreRevision != current.StoreRevision
                || next.Id != current.Id || next.OrderId != current.OrderId
                || next.Type != current.Type || next.Filename != current.Filename
                || next.Sha256 != current.Sha256
                || next.UploadId != current.UploadId
                || (current.FileId != null
                    && current.FileId != next.FileId)
                || next.Bytes.Length != current.Bytes.Length)
                throw new CoreApiException("document_pending_changed");
            // A new IssueId is accepted only after a revision conflict was recorded. The new
            // record must clear both IssueAttempted and RevisionConflict.
            if (next.IssueId != current.IssueId)
            {
                if (!current.RevisionConflict || next.IssueAttempted
                    || next.RevisionConflict)
                    throw new CoreApiException("document_pending_changed");
            }
            // Under the same IssueId, the flags IssueAttempted, RevisionConflict and Issued cannot
            // go back to false. A set Revision cannot change, and JobId must stay the same.
            if (next.IssueId == current.IssueId
                && ((current.IssueAttempted && !next.IssueAttempted)
                    || (current.RevisionConflict && !next.RevisionConflict)
                    || (current.Issued && !next.Issued)
                    || (current.Revision is not null
                        && next.Revision != current.Revision)
                    || next.JobId != current.JobId))
                throw new CoreApiException("document_pending_changed");
            // checked makes an overflow at long.MaxValue throw instead of wrapping.
            next = next with { StoreRevision = checked(current.StoreRevision + 1) };
            await Save(scope, next, ct);
            return next;
        }, ct);

    public Task<bool> MarkFirstRevisionConflictAsync(
        CoreDataScope scope, CorePdfRelayPending expected, CancellationToken ct)
        => Locked(scope, async () =>
        {
            var current = await Load(scope, ct);
            // Returns false rather than throwing when the record is gone, a field differs, or the
            // issue was not attempted or was already issued. StoreRevision is not compared.
            if (current is null || !expected.IssueAttempted || expected.Issued
                || current.Id != expected.Id || current.OrderId != expected.OrderId
                || current.Type != expected.Type
                || current.Filename != expected.Filename
                || current.UploadId != expected.UploadId
                || current.IssueId != expected.IssueId
                || current.JobId != expected.JobId
                || current.Revision != expected.Revision
                || current.FileId != expected.FileId
                || current.Sha256 != expected.Sha256
                || !current.IssueAttempted || current.Issued)
                return false;
            // If RevisionConflict is already set, the call returns true without writing.
            if (!current.RevisionConflict)
                await Save(scope, current with
                {
                    RevisionConflict = true,
                    StoreRevision = checked(current.StoreRevision + 1)
                }, ct);
            return true;
        }, ct);

    public Task RemoveAsync(
        CoreDataScope scope, string id, string issueId, string jobId,
        long expectedStoreRevision, CancellationToken ct)
        => Locked<object?>(scope, async () =>
        {
            var current = await Load(scope, ct);
            // A record that is already gone counts as removed. An existing one must match id,
            // issue, job and revision before its file is deleted.
            if (current is not null)
            {
                if (current.Id != id || current.IssueId != issueId
                    || current.JobId != jobId
                    || current.StoreRevision != expectedStoreRevision)
                    throw new CoreApiException("document_pending_changed");
                File.Delete(PathFor(scope));
            }
            return null;
        }, ct);

    private sealed record Envelope(
        int Version, CoreDataScope Scope, CorePdfRelayPending Pending);
}
