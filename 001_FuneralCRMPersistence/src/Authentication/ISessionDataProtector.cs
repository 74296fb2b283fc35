namespace FuneralCRM.Persistence.Authentication;

/// <summary>
/// Encrypts what the protected stores write to disk, so session tokens and journals are readable
/// only by the signed-in Windows user.
/// </summary>
public interface ISessionDataProtector
{
    Task<byte[]> ProtectAsync(byte[] plain, CancellationToken ct);

    /// <summary>Throws when the bytes were not protected for this user and purpose.</summary>
    Task<byte[]> UnprotectAsync(byte[] protectedBytes, CancellationToken ct);
}
