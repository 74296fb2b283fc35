using System.Diagnostics;
using FuneralCRM.Application.Authentication;
using FuneralCRM.Domain.Security;

namespace FuneralCRM.Application.Security;

/// <summary>The backend's answer to an admin password: opened (for how long) or why not.</summary>
public sealed record AdminGateVerification(bool Verified, int? UnlockDurationMinutes = null, AdminGateFailure? FailureKind = null);

/// <summary>What an unlock attempt did; Message is the refusal text to show.</summary>
public sealed record AdminGateUnlockResult(bool Opened, AdminGateFailure? Failure = null, string? Message = null);

/// <summary><see cref="IMonotonicClock"/> over the process's high-resolution timer.</summary>
public sealed class StopwatchMonotonicClock : IMonotonicClock
{
    private readonly Stopwatch watch = Stopwatch.StartNew();

    public long ElapsedMilliseconds => watch.ElapsedMilliseconds;
}

/// <summary>
/// The hidden admin section: the backend checks the password, and the section then stays open for
/// the window it granted, measured on a monotonic clock, until it runs out or is locked.
/// </summary>
public sealed class AdminGateCoordinator(IAdminGateVerifier verifier, IMonotonicClock? clock = null)
{
    private readonly IMonotonicClock clock = clock ?? new StopwatchMonotonicClock();
    private AdminGateState state = AdminGateState.Locked;

    public bool IsOpen(UserRole role) => AdminGateRules.IsOpen(role, Volatile.Read(ref state), clock.ElapsedMilliseconds);

    /// <summary>Time left while the section is open; null when it is closed.</summary>
    public TimeSpan? Remaining
    {
        get
        {
            var current = Volatile.Read(ref state);
            var left = current.DeadlineMonotonicMs - clock.ElapsedMilliseconds;
            return current.Unlocked && left > 0 ? TimeSpan.FromMilliseconds(left) : null;
        }
    }

    public async Task<AdminGateUnlockResult> UnlockAsync(AuthSession? session, string password, CancellationToken cancellationToken = default)
    {
        if (session is null) return Refused(AdminGateFailure.Forbidden);
        if (string.IsNullOrEmpty(password)) return Refused(AdminGateFailure.WrongPassword);
        var verification = await verifier.VerifyAsync(session, password, cancellationToken).ConfigureAwait(false);
        if (!verification.Verified) return Refused(verification.FailureKind ?? AdminGateFailure.Unknown);
        var window = AdminGateRules.Normalize(verification.UnlockDurationMinutes);
        Volatile.Write(ref state, new AdminGateState(true, clock.ElapsedMilliseconds + (long)window.TotalMilliseconds));
        return new AdminGateUnlockResult(true);
    }

    /// <summary>Closes the section at once; the reason is what the caller closed it for.</summary>
    public void Lock(string reason)
    {
        ArgumentNullException.ThrowIfNull(reason);
        Volatile.Write(ref state, AdminGateState.Locked);
    }

    private static AdminGateUnlockResult Refused(AdminGateFailure failure) => new(false, failure, AdminGateRules.Message(failure));
}
