/*
 * Keeps at most one pending stock command per product within a user and tenant scope, as a
 * protected file named after a SHA-256 hash of the product id. Every read, save and remove of a
 * file goes through a per-path semaphore. Saves wrap the command in an envelope carrying the
 * scope, protect the serialized bytes, and swap them in through a temporary file. Reads reverse
 * this, then check the envelope against the scope, the file name and the expected product, raising
 * stock_command_corrupt on any mismatch.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FuneralCRM.Application.CoreApi;
using FuneralCRM.Persistence.Authentication;

namespace FuneralCRM.Persistence.CoreApi;

/// <summary>
/// User-scoped pending-command recovery stored as one file per stock product. This store deliberately has no
/// product-list API.
/// </summary>
public sealed class CoreStockCommandStore : ICoreStockCommandStore
{
    /// <summary>
    /// Static, so every instance shares one gate per full file path; two stores built on the same
    /// root serialize access to the same files.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new(StringComparer.Ordinal);
    private readonly ISessionDataProtector protector;
    private readonly string baseDirectory;

    public CoreStockCommandStore(string root, ISessionDataProtector protector)
    {
        this.protector = protector;
        // Resolving to a full path keeps lock keys equal for one file, whatever form the root was
        // given in.
        baseDirectory = Path.GetFullPath(root);
    }

    private string Directory(CoreDataScope scope) => Path.Combine(scope.DirectoryUnder(baseDirectory), "stock-commands");

    private static string FileName(string productId)
    {
        // The hash yields a fixed 64-character lowercase hex name whatever the product id holds,
        // and ReadAsync recomputes it to prove a file sits under its own command's name.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(productId));
        return Convert.ToHexString(bytes).ToLowerInvariant() + ".v1.bin";
    }

    private string PathFor(CoreDataScope scope, string productId) => Path.Combine(Directory(scope), FileName(productId));

    public async Task<CoreStockPendingCommand?> GetAsync(CoreDataScope scope, string productId, CancellationToken ct = default)
    {
        var path = PathFor(scope, productId);
        return await Locked(path, () => ReadAsync(scope, path, productId, ct), ct);
    }

    public async Task<IReadOnlyList<CoreStockPendingCommand>> AllAsync(CoreDataScope scope, CancellationToken ct = default)
    {
        var directory = Directory(scope);
        if (!System.IO.Directory.Exists(directory)) return [];
        var result = new List<CoreStockPendingCommand>();
        // Ordinal ordering makes the result order repeatable; each file is locked only while it is
        // read, and one corrupt file throws out of the whole call.
        foreach (var path in System.IO.Directory.GetFiles(directory, "*.v1.bin").OrderBy(p => p, StringComparer.Ordinal))
        {
            var command = await Locked(path, () => ReadAsync(scope, path, null, ct), ct);
            if (command is not null) result.Add(command);
        }
        return result;
    }

    public Task SaveAsync(CoreDataScope scope, CoreStockPendingCommand command, CancellationToken ct = default)
    {
        Validate(command);
        var path = PathFor(scope, command.ProductId);
        return Locked(path, async () =>
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
            var envelope = new Envelope(1, scope.UserId, scope.TenantId, command);
            var protectedBytes = await protector.ProtectAsync(JsonSerializer.SerializeToUtf8Bytes(envelope), ct);
            // A unique temp name opened with CreateNew means concurrent or leftover temp files are
            // never overwritten.
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                await using (var file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    await file.WriteAsync(protectedBytes, ct);
                    await file.FlushAsync(ct);
                    // Flushing to disk before the move means the target is only replaced by fully
                    // written bytes.
                    file.Flush(true);
                }
                File.Move(temp, path, overwrite: true);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
            // The value is unused; Locked needs a result type.
            return 0;
        }, ct);
    }

    public Task RemoveAsync(CoreDataScope scope, string productId, string commandId, CancellationToken ct = default)
    {
        var path = PathFor(scope, productId);
        return Locked(path, async () =>
        {
            var command = await ReadAsync(scope, path, productId, ct);
            // Deleting only on a matching command id keeps a newer command, saved for the same
            // product since the caller read it, on disk.
            if (command is not null && command.CommandId == commandId) File.Delete(path);
            return 0;
        }, ct);
    }

    private async Task<CoreStockPendingCommand?> ReadAsync(CoreDataScope scope, string path, string? productId, CancellationToken ct)
    {
        if (!File.Exists(path)) return null;
        var info = new FileInfo(path);
        // Files over 1 MiB (1048576 bytes) are rejected before they are read into memory.
        if (info.Length > 1048576) throw new CoreApiException("stock_command_corrupt");
        Envelope? envelope;
        try
        {
            var bytes = await protector.UnprotectAsync(await File.ReadAllBytesAsync(path, ct), ct);
            envelope = JsonSerializer.Deserialize<Envelope>(bytes);
        }
        catch (JsonException) { throw new CoreApiException("stock_command_corrupt"); }
        // Binding the envelope to user and tenant rejects a file copied in from another scope.
        if (envelope is null || envelope.FormatVersion != 1 || envelope.UserId != scope.UserId || envelope.TenantId != scope.TenantId || envelope.Command is null)
            throw new CoreApiException("stock_command_corrupt");
        Validate(envelope.Command);
        // productId is null when listing, so only the file-name check applies then.
        if (Path.GetFileName(path) != FileName(envelope.Command.ProductId) || (productId is not null && envelope.Command.ProductId != productId))
            throw new CoreApiException("stock_command_corrupt");
        return envelope.Command;
    }

    private static void Validate(CoreStockPendingCommand command)
    {
        // Ids must be hyphenated 36-character GUIDs, such as 00000000-0000-0000-0000-000000000001.
        if (!Guid.TryParseExact(command.ProductId, "D", out _) || !Guid.TryParseExact(command.CommandId, "D", out _)
            || string.IsNullOrEmpty(command.Fingerprint) || string.IsNullOrEmpty(command.Body) || command.Attempts < 0)
            throw new CoreApiException("stock_command_corrupt");
        try
        {
            using var document = JsonDocument.Parse(command.Body);
            // The stored body must name the same command id, so the body and its metadata cannot
            // drift apart.
            if (!document.RootElement.TryGetProperty("commandId", out var bodyCommandId) || bodyCommandId.GetString() != command.CommandId)
                throw new CoreApiException("stock_command_corrupt");
        }
        catch (JsonException) { throw new CoreApiException("stock_command_corrupt"); }
    }

    private static async Task<T> Locked<T>(string path, Func<Task<T>> action, CancellationToken ct)
    {
        var gate = Gates.GetOrAdd(path, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct);
        try { return await action(); }
        finally { gate.Release(); }
    }

    private sealed record Envelope(int FormatVersion, string UserId, string TenantId, CoreStockPendingCommand Command);
}
