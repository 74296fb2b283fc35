using FuneralCRM.Application.Authentication;

namespace FuneralCRM.Persistence;

/// <summary>
/// Records which organisation the data on this device belongs to: one line holding the tenant id,
/// replaced whole.
/// </summary>
public sealed class FileTenantDataMarkerStore(string path) : ITenantDataMarkerStore
{
    public async Task<string?> LoadAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(path)) return null;
        var text = (await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false)).Trim();
        return text.Length == 0 ? null : text;
    }

    public async Task SaveAsync(string tenantId, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tenantId);
        await LocalFiles.WriteAtomicallyAsync(path, tenantId.Trim(), cancellationToken).ConfigureAwait(false);
    }
}

/// <summary>
/// Removes the organisation's data from the app-data folder when the device switches to another
/// organisation: every cache and queue goes; the tenant marker, the diagnostics log, the login
/// preferences and the Core API folder (which keeps each organisation apart itself) stay.
/// </summary>
public sealed class LocalTenantDataPurge(string root) : ITenantDataPurge
{
    private static readonly string[] Kept = ["data-tenant.v1", "ui-diagnostics.log", "login-preferences.json", "core-api-v1"];

    public Task PurgeAsync(CancellationToken cancellationToken)
    {
        LocalFiles.DeleteChildren(root, Kept, cancellationToken);
        return Task.CompletedTask;
    }
}

/// <summary>
/// Removes the signed-out user's data from the app-data folder: the saved session, the queue, the
/// cart, the PIN and every cache. The diagnostics log, the login preferences (the UNP and email of
/// the last sign-in) and the Core API folder, which has its own sign-out, stay.
/// </summary>
public sealed class LocalDataPurge(string root) : ILocalDataPurge
{
    private static readonly string[] Kept = ["ui-diagnostics.log", "login-preferences.json", "core-api-v1"];

    public Task PurgeAsync(string userId, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(userId);
        LocalFiles.DeleteChildren(root, Kept, cancellationToken);
        return Task.CompletedTask;
    }
}

internal static class LocalFiles
{
    /// <summary>Writes through a temporary file and one rename, so a crash leaves old or new.</summary>
    public static async Task WriteAtomicallyAsync(string path, string text, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temporary = path + ".tmp";
        await File.WriteAllTextAsync(temporary, text, cancellationToken).ConfigureAwait(false);
        File.Move(temporary, path, overwrite: true);
    }

    private static readonly System.Text.Json.JsonSerializerOptions Json = new(System.Text.Json.JsonSerializerDefaults.Web);

    /// <summary>The stored value, or null when the file is missing or unreadable.</summary>
    public static async Task<T?> ReadJsonAsync<T>(string path, CancellationToken cancellationToken)
        where T : class
    {
        if (!File.Exists(path)) return null;
        try
        {
            await using var stream = File.OpenRead(path);
            return await System.Text.Json.JsonSerializer.DeserializeAsync<T>(stream, Json, cancellationToken).ConfigureAwait(false);
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    public static Task WriteJsonAsync<T>(string path, T value, CancellationToken cancellationToken)
        => WriteAtomicallyAsync(path, System.Text.Json.JsonSerializer.Serialize(value, Json), cancellationToken);

    /// <summary>
    /// The value of a file written through the protector; null when it is missing, and a file that
    /// cannot be unprotected or read is removed and counts as missing.
    /// </summary>
    public static async Task<T?> ReadProtectedJsonAsync<T>(string path, Authentication.ISessionDataProtector protector, CancellationToken cancellationToken)
        where T : class
    {
        if (!File.Exists(path)) return null;
        try
        {
            var plain = await protector.UnprotectAsync(await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false);
            return System.Text.Json.JsonSerializer.Deserialize<T>(plain, Json);
        }
        catch (Exception e) when (e is System.Text.Json.JsonException or System.Security.Cryptography.CryptographicException or IOException)
        {
            File.Delete(path);
            return null;
        }
    }

    public static async Task WriteProtectedJsonAsync<T>(string path, T value, Authentication.ISessionDataProtector protector, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var bytes = await protector.ProtectAsync(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(value, Json), cancellationToken).ConfigureAwait(false);
        var temporary = path + ".tmp";
        await File.WriteAllBytesAsync(temporary, bytes, cancellationToken).ConfigureAwait(false);
        File.Move(temporary, path, overwrite: true);
    }

    /// <summary>A file name for one user's data that carries no character of the id itself.</summary>
    public static string UserFile(string root, string userId, string suffix)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(userId);
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(userId)));
        return Path.Combine(root, hash[..32].ToLowerInvariant() + suffix);
    }

    public static void DeleteChildren(string root, IReadOnlyCollection<string> kept, CancellationToken cancellationToken)
    {
        if (!Directory.Exists(root)) return;
        foreach (var entry in Directory.EnumerateFileSystemEntries(root))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (kept.Contains(Path.GetFileName(entry), StringComparer.OrdinalIgnoreCase)) continue;
            if (Directory.Exists(entry)) Directory.Delete(entry, recursive: true);
            else File.Delete(entry);
        }
    }
}
