/*
 * Caches one value of type T per scope and collection as a protected JSON file tagged with
 * backend, user, tenant and a permission stamp. Each method takes a shared per-path semaphore and
 * then an exclusive .lock file. A read returns default when the file is missing or the stamp
 * differs, and it throws for another scope's identity.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using FuneralCRM.Application.CoreApi;
using FuneralCRM.Persistence.Authentication;

namespace FuneralCRM.Persistence.CoreApi;

internal static class CoreCacheLocks
{
    /// <summary>
    /// Kept outside the generic class because a static field there would be separate for each T.
    /// </summary>
    internal static readonly ConcurrentDictionary<string, SemaphoreSlim>
        Gates = new();
}

public sealed class CoreSnapshotStore<T>(string root, ISessionDataProtector protector)
    : ICoreSnapshotStore<T>
{
    private readonly string baseDirectory = Path.GetFullPath(root);

    private sealed record Envelope(
        string Backend, string UserId, string TenantId,
        string PermissionStamp, T Value);

    private string PathFor(CoreDataScope scope, string collection)
    {
        // "orders_2" maps to orders_2.snapshot.v1.bin, while "" or "../x" is rejected before any
        // path is built.
        if (string.IsNullOrEmpty(collection)
            || collection.Any(x => !char.IsAsciiLetterOrDigit(x) && x != '_'))
            throw new CoreApiException("invalid_collection");
        return Path.Combine(scope.DirectoryUnder(baseDirectory),
            collection + ".snapshot.v1.bin");
    }

    public async Task<T?> ReadAsync(
        CoreDataScope scope, string collection, string permissionStamp,
        CancellationToken ct)
    {
        var path = PathFor(scope, collection);
        var gate = CoreCacheLocks.Gates.GetOrAdd(path, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct);
        try
        {
            if (!File.Exists(path)) return default;
            // There is no retry here, so the open throws if another process holds the lock file.
            await using var fileLock = new FileStream(
                path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite,
                FileShare.None);
            const int maxBytes = 64 * 1024 * 1024;
            if (new FileInfo(path).Length > maxBytes)
                throw new CoreApiException("cache_corrupt");
            var plain = await protector.UnprotectAsync(await File.ReadAllBytesAsync(path, ct), ct);
            var value = JsonSerializer.Deserialize<Envelope>(plain);
            if (value is null || value.Backend != scope.Backend
                || value.UserId != scope.UserId || value.TenantId != scope.TenantId)
                throw new CoreApiException("cache_scope_mismatch");
            // A stamp mismatch is a cache miss, not an error.
            return value.PermissionStamp == permissionStamp ? value.Value : default;
        }
        finally { gate.Release(); }
    }

    public async Task WriteAsync(
        CoreDataScope scope, string collection, string permissionStamp,
        T value, CancellationToken ct)
    {
        var path = PathFor(scope, collection);
        var gate = CoreCacheLocks.Gates.GetOrAdd(path, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await using var fileLock = new FileStream(
                path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite,
                FileShare.None);
            var protectedBytes = await protector.ProtectAsync(JsonSerializer.SerializeToUtf8Bytes(new Envelope(
                scope.Backend, scope.UserId, scope.TenantId,
                permissionStamp, value)), ct);
            var temp = path + ".tmp";
            await File.WriteAllBytesAsync(temp, protectedBytes, ct);
            // Checked after the write, so a cancellation at this point leaves the previous
            // snapshot in place.
            ct.ThrowIfCancellationRequested();
            File.Move(temp, path, overwrite: true);
        }
        finally { gate.Release(); }
    }

    public async Task RemoveAsync(
        CoreDataScope scope, string collection, string expectedStamp,
        CancellationToken ct)
    {
        string path = PathFor(scope, collection);
        var gate = CoreCacheLocks.Gates.GetOrAdd(path, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct);
        try
        {
            if (!File.Exists(path)) return;
            await using var fileLock = new FileStream(
                path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite,
                FileShare.None);
            var plain = await protector.UnprotectAsync(await File.ReadAllBytesAsync(path, ct), ct);
            var value = JsonSerializer.Deserialize<Envelope>(plain);
            // Deletes only on a matching stamp, so a snapshot rewritten under a newer stamp
            // survives a stale removal.
            if (value?.PermissionStamp == expectedStamp)
                File.Delete(path);
        }
        finally { gate.Release(); }
    }
}
