/*
 * Keeps one encrypted Telegram outbox journal per data scope. Every read and change goes through
 * UpdateAsync, under a per-path in-process semaphore plus an exclusive .lock file. UpdateAsync
 * loads and validates the journal, upgrading version-1 content in memory, and applies the caller's
 * function. It writes the result back as version 2 only when it changed or no file existed.
 * ReadAsync passes the identity function, so the first read of a scope creates its file.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using FuneralCRM.Application.CoreApi;
using FuneralCRM.Persistence.Authentication;

namespace FuneralCRM.Persistence.CoreApi;

public sealed class CoreTelegramOutboxStore : ICoreTelegramStore
{
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new();
    private ISessionDataProtector protector;

    private sealed record Envelope(int Version, CoreDataScope Scope, CoreTelegramJournal Journal);
    private readonly string directory;

    public CoreTelegramOutboxStore(string root, ISessionDataProtector protector)
    {
        this.protector = protector;
        directory = Path.GetFullPath(root);
    }

    public Task<CoreTelegramJournal> ReadAsync(CoreDataScope scope, CancellationToken ct) =>
        UpdateAsync(scope, journal => journal, ct);

    public async Task<CoreTelegramJournal> UpdateAsync(CoreDataScope scope, Func<CoreTelegramJournal, CoreTelegramJournal> update, CancellationToken ct)
    {
        var folder = scope.DirectoryUnder(directory);
        var path = Path.Combine(folder, "telegram-outbox.v1.bin");
        var gate = Gates.GetOrAdd(path, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct);
        try
        {
            Directory.CreateDirectory(folder);
            await using var fileLock = await Lock(path + ".lock", ct);
            CoreTelegramJournal current;
            if (File.Exists(path))
            {
                // Files over 32 MiB are rejected as corrupt before decryption.
                if (new FileInfo(path).Length > 32 * 1024 * 1024)
                    throw new CoreApiException("telegram_journal_corrupt");
                try
                {
                    var item = JsonSerializer.Deserialize<Envelope>(await protector.UnprotectAsync(await File.ReadAllBytesAsync(path, ct), ct));
                    if (item is null || item.Version is not (1 or 2) || item.Scope != scope) throw new CoreApiException("telegram_journal_corrupt");
                    current = item.Journal;
                    // Version-1 upgrade: an item with a RetryId and either the delivery-unknown
                    // error code or Queued status gets RetryUncertain = true. A Queued item whose
                    // RetryId is null is left unchanged. An unchanged read keeps the file at
                    // version 1 on disk, so this step repeats on each load.
                    if (item.Version == 1) current = current with { Items = current.Items.Select(i => i.RetryId is not null && (i.ErrorCode == "telegram_delivery_unknown" || i.Status == CoreTelegramStatus.Queued) ? i with { RetryUncertain = true } : i).ToArray() };
                    current.Validate();
                }
                catch (JsonException) { throw new CoreApiException("telegram_journal_corrupt"); }
            }
            else current = CoreTelegramJournal.Empty();
            var next = update(current);
            // The update result is validated before anything is written. Changing DeviceId is
            // refused as scope_mismatch.
            next.Validate();
            if (next.DeviceId != current.DeviceId)
                throw new CoreApiException("scope_mismatch");
            // When the update returns a journal equal to the loaded one and the file exists,
            // nothing is written.
            if (next != current || !File.Exists(path))
            {
                var encoded = await protector.ProtectAsync(JsonSerializer.SerializeToUtf8Bytes(new Envelope(2, scope, next)), ct);
                // Each save gets its own fresh temporary name. It is flushed to disk before the
                // move, and the finally block removes it only if the move did not happen.
                var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    await using (var output = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        await output.WriteAsync(encoded, ct);
                        await output.FlushAsync(ct);
                        output.Flush(flushToDisk: true);
                    }
                    File.Move(tmp, path, true);
                }
                finally
                {
                    if (File.Exists(tmp))
                        File.Delete(tmp);
                }
            }
            return next;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Same retry scheme as the metadata file: up to 101 attempts 50 ms apart, after which the
    /// IOException propagates.
    /// </summary>
    private static async Task<FileStream> Lock(string path, CancellationToken ct)
    { for (var i = 0; ; i++)
        { ct.ThrowIfCancellationRequested();
        try
        { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException) when (i < 100)
        { await Task.Delay(50, ct); } } }
}
