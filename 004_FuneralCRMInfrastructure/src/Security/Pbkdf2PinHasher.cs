using System.Security.Cryptography;
using System.Text;
using FuneralCRM.Application.Security;

namespace FuneralCRM.Infrastructure.Security;

/// <summary>
/// PBKDF2-HMAC-SHA256, 200k iterations, 16-byte salt, 32-byte hash.
/// Reasonable for a 4-6 digit PIN against typical PC server hardware;
/// it's not meant to defeat a determined offline brute-force of a stolen
/// DB (an attacker with the DB IS already inside; protecting their PINs
/// past a certain point is a lost cause). Comparison is timing-safe.
/// </summary>
public sealed class Pbkdf2PinHasher : IPinHasher
{
    public int Iterations => 200_000;

    /// <summary>
    /// Iterations is a parameter so hashes stored under an older count still verify; pass the
    /// stored count, not the Iterations property. Output is always 32 bytes, UTF-8 encoding of pin.
    /// </summary>
    public byte[] Hash(string pin, byte[] salt, int iterations)
        => Rfc2898DeriveBytes.Pbkdf2(pin, salt, iterations, HashAlgorithmName.SHA256, 32);

    public byte[] NewSalt()
        => RandomNumberGenerator.GetBytes(16);

    /// <summary>
    /// FixedTimeEquals returns false on differing lengths without comparing contents.
    /// </summary>
    public bool Equal(byte[] left, byte[] right)
        => CryptographicOperations.FixedTimeEquals(left, right);
}
