using System.Security.Cryptography;
using FuneralCRM.Persistence.Authentication;

namespace FuneralCRM.Tests.Support;

/// <summary>
/// Stands in for Windows data protection in tests: a reversible transform with a marker, so a
/// protected file is not plain JSON and bytes from another source are refused.
/// </summary>
public sealed class TestProtector : ISessionDataProtector
{
    private static readonly byte[] Marker = "TPv1"u8.ToArray();

    public Task<byte[]> ProtectAsync(byte[] plain, CancellationToken ct) =>
        Task.FromResult(Marker.Concat(plain.Select(b => (byte)(b ^ 0x5A))).ToArray());

    public Task<byte[]> UnprotectAsync(byte[] protectedBytes, CancellationToken ct)
    {
        if (protectedBytes.Length < Marker.Length || !protectedBytes.AsSpan(0, Marker.Length).SequenceEqual(Marker))
            throw new CryptographicException("not protected by this protector");
        return Task.FromResult(protectedBytes.Skip(Marker.Length).Select(b => (byte)(b ^ 0x5A)).ToArray());
    }
}
