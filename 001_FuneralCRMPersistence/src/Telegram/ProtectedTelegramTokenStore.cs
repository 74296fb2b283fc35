/*
 * Keeps a Telegram bot token as UTF-8 bytes, encrypted by the session protector, in one file that
 * is written through a .tmp file and a rename.
 */
using System.Text;
using FuneralCRM.Application.Telegram;
using FuneralCRM.Persistence.Authentication;

namespace FuneralCRM.Persistence.Telegram;

/// <summary>
/// The Telegram bot token entered on this machine, in one file written through the session
/// protector; an empty token removes the file.
/// </summary>
public sealed class ProtectedTelegramTokenStore(string path, ISessionDataProtector protector) : ITelegramTokenStore
{
    public async Task<string> ReadAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(path)) return string.Empty;
        try
        {
            // Only a CryptographicException counts as an unusable file; it is deleted and an empty
            // string is returned, while other exceptions reach the caller.
            return Encoding.UTF8.GetString(await protector.UnprotectAsync(await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false));
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            File.Delete(path);
            return string.Empty;
        }
    }

    public async Task WriteAsync(string token, CancellationToken cancellationToken)
    {
        // Blank or whitespace input deletes the file, so ReadAsync then returns an empty string.
        if (string.IsNullOrWhiteSpace(token))
        {
            if (File.Exists(path)) File.Delete(path);
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // The token is trimmed before protection, so " abc " is stored and read back as "abc".
        var bytes = await protector.ProtectAsync(Encoding.UTF8.GetBytes(token.Trim()), cancellationToken).ConfigureAwait(false);
        await File.WriteAllBytesAsync(path + ".tmp", bytes, cancellationToken).ConfigureAwait(false);
        File.Move(path + ".tmp", path, overwrite: true);
    }
}
