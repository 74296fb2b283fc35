/*
 * Keeps one encrypted journal entry per user-and-tenant scope, holding a supplier submission and
 * whether it has been applied. LoadAsync, PrepareAsync and AppliedAsync all go through Locked.
 * Locked takes an in-process semaphore and an exclusive lock file, then reads and checks the
 * stored envelope. A callback then chooses the next value and whether to persist it, and a write
 * goes to a temp file that replaces the journal. A new command can be prepared only after the
 * previous one is applied, and the caller's validateCurrent is rerun between the steps.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using FuneralCRM.Application.CoreApi;
using FuneralCRM.Persistence.Authentication;

namespace FuneralCRM.Persistence.CoreApi;

public sealed class CoreSupplierJournal(string root, ISessionDataProtector protector, Func<CoreSnapshot, Task> validateCurrent, Func<Task> beforeReplace = null) : ICoreSupplierJournal
{
    /// <summary>
    /// Cap of 128 KiB, checked against the stored file, the decrypted plaintext and the encrypted
    /// payload about to be written.
    /// </summary>
    private const int MaxBytes = 131072;
    /// <summary>
    /// Static, so every instance in the process shares one gate per full journal path; entries are
    /// never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new();

    public Task<CoreSupplierPending> LoadAsync(CoreSnapshot current, CancellationToken ct = default) =>
        Locked(current, prior => (prior, false), ct);

    /// <summary>
    /// Repeating the same CommandId with an equal command returns the stored entry without writing,
    /// while the same id with a different command is rejected. A new id replaces the entry only
    /// once the prior one is applied.
    /// </summary>
    public async Task<CoreSupplierPending> PrepareAsync(CoreSnapshot current, CoreSupplierSubmission command, CancellationToken ct = default) =>
        await Locked(current, prior =>
        {
            Validate(command, current);
            if (prior is not null)
            {
                if (prior.Command.CommandId == command.CommandId)
                {
                    if (prior.Command != command)
                        throw new CoreApiException("supplier_submission_changed");

                    return (prior, false);
                }
                if (!prior.Applied)
                    throw new CoreApiException("supplier_submission_unresolved");
            }
            return (new CoreSupplierPending(command), true);
        }, ct);

    /// <summary>
    /// Requires the exact prepared command, and writes only when Applied flips from false to true,
    /// so a repeat call changes nothing.
    /// </summary>
    public async Task<CoreSupplierPending> AppliedAsync(CoreSnapshot current, CoreSupplierSubmission command, CancellationToken ct = default) =>
        await Locked(current, prior =>
        {
            Validate(command, current);
            if (prior is null)
                throw new CoreApiException("supplier_submission_missing");

            if (prior.Command != command)
                throw new CoreApiException("supplier_submission_changed");

            return (prior with { Applied = true }, !prior.Applied);
        }, ct);

    /// <summary>
    /// Checks the caller's token and the snapshot's own lifetime token, then reruns
    /// validateCurrent; any throw aborts the operation.
    /// </summary>
    private async Task Guard(CoreSnapshot current, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        current.Lifetime.ThrowIfCancellationRequested();
        await validateCurrent(current);
    }

    /// <summary>
    /// Guard runs before locking, after the lock file opens, before the callback, before the
    /// replace and before returning. A snapshot that went stale during a wait or I/O therefore
    /// stops the work.
    /// </summary>
    private async Task<CoreSupplierPending> Locked(CoreSnapshot current, Func<CoreSupplierPending, (CoreSupplierPending Value, bool Write)> action, CancellationToken ct)
    {
        await Guard(current, ct);
        var user = current.Credentials.User.Id;
        // A missing tenant fails rather than falling back to an unscoped directory.
        var tenant = current.TenantId ?? throw new CoreApiException("scope_mismatch");
        var scope = new CoreDataScope(user, tenant);
        var directory = scope.DirectoryUnder(Path.GetFullPath(root));
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, "supplier-journal.v1.bin");
        // The semaphore orders callers in this process; the lock file opened with FileShare.None
        // below keeps other processes out, failing with an IOException rather than waiting.
        var gate = Gates.GetOrAdd(path, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct);
        try
        {
            using var lockStream = new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            await Guard(current, ct);
            CoreSupplierPending prior = null;
            if (File.Exists(path))
            {
                // Size is checked before reading, so an oversized file is never loaded.
                if (new FileInfo(path).Length > MaxBytes)
                    throw new CoreApiException("supplier_journal_corrupt");

                // JSON, property-lookup and argument failures raised while decoding are all
                // reported as supplier_journal_corrupt.
                try
                {
                    var plain = await protector.UnprotectAsync(await File.ReadAllBytesAsync(path, ct), ct);
                    if (plain.Length > MaxBytes)
                        throw new CoreApiException("supplier_journal_corrupt");

                    using var document = JsonDocument.Parse(plain);
                    // Fields demands exactly these keys, so an extra, missing or repeated key is
                    // refused before deserialising.
                    Fields(document.RootElement, "Format", "Backend", "User", "Tenant", "Command", "Applied");
                    Fields(document.RootElement.GetProperty("Command"), "UserId", "TenantId", "CommandId", "ExpectedVersion", "ExactBody");
                    var value = JsonSerializer.Deserialize<Envelope>(document.RootElement) ?? throw new CoreApiException("supplier_journal_corrupt");
                    // The envelope must name this scope's backend, user and tenant, so a file
                    // copied in from another scope is refused.
                    if (value.Format != 1 || value.Backend != scope.Backend || value.User != scope.UserId || value.Tenant != scope.TenantId)
                        throw new CoreApiException("supplier_journal_corrupt");

                    Validate(value.Command, current);
                    prior = new CoreSupplierPending(value.Command, value.Applied);
                }
                catch (Exception error) when (error is JsonException or InvalidOperationException or KeyNotFoundException or ArgumentException)
                {
                    throw new CoreApiException("supplier_journal_corrupt");
                }
            }

            await Guard(current, ct);
            // Runs under the lock and returns the value to hand back plus whether it must be
            // persisted.
            var result = action(prior);
            if (result.Write)
            {
                var value = result.Value ?? throw new CoreApiException("supplier_journal_corrupt");
                Validate(value.Command, current);
                var plain = JsonSerializer.SerializeToUtf8Bytes(
                    new Envelope(1, scope.Backend, scope.UserId, scope.TenantId, value.Command, value.Applied));
                var protectedPayload = await protector.ProtectAsync(plain, ct);
                // Checked after encryption, so the limit applies to the bytes that land on disk.
                if (protectedPayload.Length > MaxBytes)
                    throw new CoreApiException("supplier_journal_full");

                var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    // CreateNew fails if the temp name exists, and Flush(true) forces the bytes to
                    // disk before the rename, so the journal path never holds a half-written file.
                    await using (var file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        await file.WriteAsync(protectedPayload, ct);
                        await file.FlushAsync(ct);
                        file.Flush(true);
                    }
                    // Optional hook, run after the temp file is durable and before it replaces the
                    // journal.
                    if (beforeReplace is not null)
                        await beforeReplace();

                    await Guard(current, ct);
                    File.Move(temp, path, true);
                }
                finally
                {
                    // Removes the temp file when any later step throws; after a successful move it
                    // no longer exists.
                    if (File.Exists(temp))
                        File.Delete(temp);
                }
            }

            await Guard(current, ct);
            return result.Value;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Requires an object whose property names match the given set exactly, each once, compared
    /// ordinally. For example, {"a":1,"a":2} checked against a,b has two names but only one
    /// distinct, so it is rejected.
    /// </summary>
    private static void Fields(JsonElement value, params string[] fields)
    {
        if (value.ValueKind != JsonValueKind.Object)
            throw new CoreApiException("invalid_supplier_submission");

        var names = value.EnumerateObject().Select(p => p.Name).ToArray();
        if (names.Length != fields.Length || names.Distinct(StringComparer.Ordinal).Count() != names.Length ||
            fields.Any(f => !names.Contains(f, StringComparer.Ordinal)))
            throw new CoreApiException("invalid_supplier_submission");
    }

    /// <summary>
    /// IDs must round-trip through the "D" format unchanged, so uppercase or brace forms fail. The
    /// body must parse with exactly the expected keys, and each detail string is limited by the
    /// table below.
    /// </summary>
    private static void Validate(CoreSupplierSubmission command, CoreSnapshot current)
    {
        // Parser, lookup, null and format failures from any step map to
        // invalid_supplier_submission.
        try
        {
            command.Validate(current);
            foreach (var id in new[] { command.UserId, command.TenantId, command.CommandId })
            {
                if (!Guid.TryParseExact(id, "D", out var parsed) || parsed.ToString() != id)
                    throw new CoreApiException("invalid_supplier_submission");
            }
            if (command.ExactBody.Length > 65536)
                throw new CoreApiException("invalid_supplier_submission");

            using var body = JsonDocument.Parse(command.ExactBody);
            Fields(body.RootElement, "commandId", "expectedVersion", "details");
            var details = body.RootElement.GetProperty("details");
            Fields(details, "displayName", "contactName", "email", "phone", "deliveryTerms");
            // A value is rejected if it is blank, too long, has leading or trailing whitespace, or
            // contains control or format characters. For example, a 33-character phone exceeds 32
            // and " Acme" fails the Trim comparison.
            foreach (var (name, max) in new[] { ("displayName", 200), ("contactName", 200), ("email", 254), ("phone", 32), ("deliveryTerms", 2000) })
            {
                // GetString throws InvalidOperationException for a non-string value, which the
                // catch above maps.
                var value = details.GetProperty(name).GetString();
                if (string.IsNullOrWhiteSpace(value) || value.Length > max || value != value.Trim() ||
                    value.Any(c => char.IsControl(c) || CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.Format))
                    throw new CoreApiException("invalid_supplier_submission");

                if (name == "email" && (value != value.ToLowerInvariant() ||
                    !System.Text.RegularExpressions.Regex.IsMatch(value, @"^[^\s@]+@[^\s@]+\.[^\s@]+$")))
                    throw new CoreApiException("invalid_supplier_submission");
            }
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException or KeyNotFoundException or ArgumentException or NullReferenceException or FormatException)
        {
            throw new CoreApiException("invalid_supplier_submission");
        }
    }

    /// <summary>
    /// Serialised shape of the journal; its property names are the ones Fields checks on load.
    /// </summary>
    private sealed record Envelope(int Format, string Backend, string User, string Tenant, CoreSupplierSubmission Command, bool Applied);
}
