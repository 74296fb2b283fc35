/*
 * Keeps at most one pending Telegram configuration command per data scope, in a file encrypted
 * through ISessionDataProtector. Every public call runs inside Locked, which takes an in-process
 * semaphore for the file path and then an exclusive .lock file before it calls Load or Save. Write
 * rejects any stored entry whose compared fields differ. Attempt sets the attempted flag once.
 * Remove deletes the entry only when the command id matches.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using FuneralCRM.Application.CoreApi;
using FuneralCRM.Persistence.Authentication;

namespace FuneralCRM.Persistence.CoreApi;

internal sealed class CoreTelegramMetadataFile
{
    /// <summary>
    /// Static and keyed by file path, so every instance in the process shares one semaphore per
    /// scope file.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new();
    private string root;
    private ISessionDataProtector protector;

    private sealed record Envelope(CoreDataScope Scope, CoreTelegramConfigurationPending Pending);
    public CoreTelegramMetadataFile(string root, ISessionDataProtector protector)
    { this.root = root;
        this.protector = protector; }

    private string PathFor(CoreDataScope s) => Path.Combine(s.DirectoryUnder(Path.GetFullPath(root)), "telegram-configuration.v1.bin");
    private async Task<T> Locked<T>(CoreDataScope s, Func<Task<T>> work, CancellationToken ct)
    {
        var gate = Gates.GetOrAdd(PathFor(s), _ => new SemaphoreSlim(1, 1));
        // The semaphore is taken first and the lock file second. The lock lease is disposed when
        // the try block ends, before the semaphore is released in finally.
        await gate.WaitAsync(ct); try { Directory.CreateDirectory(Path.GetDirectoryName(PathFor(s))!); await using var lease = await Lock(PathFor(s) + ".lock", ct); return await work(); } finally { gate.Release(); }
    }
    /// <summary>
    /// Opens the lock file with FileShare.None and retries on IOException every 50 ms. The filter
    /// stops matching at i = 100, so the 101st failure propagates after about 5 seconds of waiting.
    /// </summary>
    private static async Task<FileStream> Lock(string path, CancellationToken ct) { for (var i = 0; ; i++) { ct.ThrowIfCancellationRequested(); try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); } catch (IOException) when (i < 100) { await Task.Delay(50, ct); } } }
    private async Task<CoreTelegramConfigurationPending?> Load(CoreDataScope s, CancellationToken ct)
    {
        var path = PathFor(s);
        if (!File.Exists(path))
            return null;
        // Files over 16 KiB (16384 bytes) are rejected as corrupt before any decryption.
        if (new FileInfo(path).Length > 16 * 1024)
            throw new CoreApiException("telegram_configuration_corrupt");
        try
        {
            var item = JsonSerializer.Deserialize<Envelope>(await protector.UnprotectAsync(await File.ReadAllBytesAsync(path, ct), ct));
            // The stored scope must equal the requested one. CommandId must parse as a Guid,
            // Version must be non-negative, BodyHash must be exactly 64 characters, and SecretMode
            // must be one of the three listed modes.
            if (item is null || item.Scope != s || !Guid.TryParse(item.Pending.CommandId, out _) || item.Pending.Version < 0 || item.Pending.BodyHash.Length != 64 || item.Pending.SecretMode is not ("replace" or "clear" or "preserve"))
                throw new CoreApiException("telegram_configuration_corrupt");
            return item.Pending;
        }
        catch (JsonException) { throw new CoreApiException("telegram_configuration_corrupt"); }
    }

    public Task<CoreTelegramConfigurationPending?> Read(CoreDataScope s, CancellationToken ct) => Locked(s, () => Load(s, ct), ct);
    private async Task Save(CoreDataScope s, CoreTelegramConfigurationPending value, CancellationToken ct)
    {
        var path = PathFor(s);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var encoded = await protector.ProtectAsync(JsonSerializer.SerializeToUtf8Bytes(new Envelope(s, value)), ct);
        // The random suffix with FileMode.CreateNew gives each save its own fresh temporary file.
        var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var file = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                await file.WriteAsync(encoded, ct);
                await file.FlushAsync(ct);
                // Forces the bytes to disk before the move replaces the real file.
                file.Flush(flushToDisk: true);
            }
            File.Move(tmp, path, true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists. This only cleans up
            // when writing or moving failed.
            if (File.Exists(tmp))
                File.Delete(tmp);
        }
    }
    /// <summary>
    /// If an entry is stored, the new value must match it field for field, except that Attempted
    /// may go from false to true. For example, old Attempted = true with new Attempted = false
    /// throws telegram_configuration_pending. With no stored entry, any value is saved.
    /// </summary>
    public Task Write(CoreDataScope s, CoreTelegramConfigurationPending value, CancellationToken ct) => Locked<object?>(s, async () => { var old = await Load(s, ct); if (old is not null && (old.CommandId != value.CommandId || old.BodyHash != value.BodyHash || old.Version != value.Version || old.Draft != value.Draft || old.SecretMode != value.SecretMode || old.PreviousBotTokenConfigured != value.PreviousBotTokenConfigured || old.Attempted && !value.Attempted))
                throw new CoreApiException("telegram_configuration_pending"); await Save(s, value, ct); return null as object; }, ct);
    /// <summary>
    /// Returns the Attempted value from before the call. The first call saves Attempted = true and
    /// returns false. Later calls return true without writing.
    /// </summary>
    public Task<bool> Attempt(CoreDataScope s, string id, CancellationToken ct) => Locked(s, async () => { var old = await Load(s, ct) ?? throw new CoreApiException("telegram_configuration_missing"); if (old.CommandId != id) throw new CoreApiException("telegram_configuration_pending"); if (!old.Attempted) await Save(s, old with { Attempted = true }, ct); return old.Attempted; }, ct);
    /// <summary>
    /// Does nothing when no entry is stored or its CommandId differs. The .lock file is left in
    /// place.
    /// </summary>
    public Task Remove(CoreDataScope s, string id, CancellationToken ct) => Locked<object?>(s, async () => { if ((await Load(s, ct))?.CommandId == id) File.Delete(PathFor(s)); return null as object; }, ct);
}
