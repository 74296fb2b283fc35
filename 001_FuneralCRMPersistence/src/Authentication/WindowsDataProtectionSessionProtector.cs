using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace FuneralCRM.Persistence.Authentication;

/// <summary>
/// Windows data protection (DPAPI) for the current user, with a fixed entropy so the bytes are
/// meaningful only to this program.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsDataProtectionSessionProtector : ISessionDataProtector
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("FuneralCRM.Session.v1");

    public Task<byte[]> ProtectAsync(byte[] plain, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser));
    }

    public Task<byte[]> UnprotectAsync(byte[] protectedBytes, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser));
    }
}
