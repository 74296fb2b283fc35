/*
 * Keeps the Core API credentials as JSON, encrypted by the session protector, in a single file,
 * with a one-slot semaphore so reads, writes and clears of this instance never overlap. A write
 * serializes, protects, writes a .tmp sibling and renames it over the file. A read reverses those
 * steps and treats a damaged file as no credentials.
 */
using System.Security.Cryptography;
using System.Text.Json;
using FuneralCRM.Application.CoreApi;

namespace FuneralCRM.Persistence.Authentication;

/// <summary>
/// The signed-in Core API credentials in one protected file, replaced whole and atomically. A file
/// that cannot be unprotected or read counts as no credentials and is removed.
/// </summary>
public sealed class ProtectedFileCoreCredentialStore(string path, ISessionDataProtector protector) : ICoreCredentialStore
{
    /// <summary>
    /// One permit: each public method holds it for the whole of its file operation.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);

    public async Task<CoreCredentials?> ReadAsync(CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken);
        try
        {
            if (!File.Exists(path)) return null;
            try
            {
                var plain = await protector.UnprotectAsync(await File.ReadAllBytesAsync(path, cancellationToken), cancellationToken);
                return JsonSerializer.Deserialize<CoreCredentials>(plain);
            }
            catch (Exception e) when (e is JsonException or CryptographicException or IOException)
            {
                // A file that fails to read, unprotect or parse is deleted, so this call and every
                // later read return null until WriteAsync runs again.
                File.Delete(path);
                return null;
            }
        }
        finally { gate.Release(); }
    }

    public async Task WriteAsync(CoreCredentials value, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(value);
        await gate.WaitAsync(cancellationToken);
        try
        {
            // GetFullPath comes first so that a bare file name still has a parent folder to
            // create.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            var bytes = await protector.ProtectAsync(JsonSerializer.SerializeToUtf8Bytes(value), cancellationToken);
            var temporary = path + ".tmp";
            await File.WriteAllBytesAsync(temporary, bytes, cancellationToken);
            File.Move(temporary, path, overwrite: true);
        }
        finally { gate.Release(); }
    }

    public async Task ClearAsync(CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken);
        try { if (File.Exists(path)) File.Delete(path); }
        finally { gate.Release(); }
    }
}
