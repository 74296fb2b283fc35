namespace FuneralCRM.Application.Security;

using FuneralCRM.Application.Authentication;
using FuneralCRM.Domain.Security;
using FuneralCRM.Domain.Staff;

/// <summary>
/// Admin password check done by the backend; the client holds no hash.
/// </summary>
public interface IAdminGateVerifier
{
    /// Validates a typed password against the backend's retained salted bcrypt hash.
    Task<AdminGateVerification> VerifyAsync(
        AuthSession session, string password, CancellationToken cancellationToken);
}

/// <summary>
/// Time since a fixed start, not wall clock, so timeouts survive clock changes.
/// </summary>
public interface IMonotonicClock
{
    /// <summary>
    /// Only differences between two reads mean anything.
    /// </summary>
    long ElapsedMilliseconds { get; }
}

/// Failure class for grant loads: the UI/guard wording depends on
/// whether the user is offline (cached grants may apply) or genuinely
/// missing rights (never invent rights). Unknown is its own case so an
/// unclassified system exception is never labelled "offline".
public enum PermissionAccessFailure
{
    /// <summary>
    /// Backend unreachable; cached grants may apply.
    /// </summary>
    Offline,
    /// <summary>
    /// The backend refused; rights must not be assumed.
    /// </summary>
    Forbidden,
    /// <summary>
    /// Unclassified fault, never treated as Offline.
    /// </summary>
    Unknown
}

/// REST access to permission_grants, replacing the desktop's Firestore
/// reads/writes (desktop-api-contract-endpoints.md §1 owner-callable
/// bucket). Mutation is admin-only server-side; no client secret can
/// influence grant state (#705 step 4).
public interface IPermissionGrantsSource
{
    /// The signed-in uid's authenticated own row (empty when absent).
    Task<PermissionGrants> LoadOwnAsync(
        AuthSession session, CancellationToken cancellationToken);

    /// Every grant row's subject uid — the profile-drawer enumeration
    /// for the admin Phone tab, whose row set stays caller-supplied.
    Task<IReadOnlySet<string>> ListPhoneGrantsAsync(
        AuthSession session, CancellationToken cancellationToken);

    /// The desktop legacy finance UID query admits rows where either
    /// grant is true; the verified item03 checkpoint remains separate.
    Task<IReadOnlySet<string>> ListFinanceGrantsAsync(
        AuthSession session, CancellationToken cancellationToken);
}

/// <summary>
/// Admin-only grant mutation; the server enforces who may call it.
/// </summary>
public interface IPermissionGrantsWriter
{
    /// Upserts (granted true) or deletes (granted false) the target's
    /// Phone grant — one server action, the row IS the state.
    Task SetPhoneAsync(
        AuthSession session, string targetUid, bool granted, CancellationToken cancellationToken);

    /// <summary>
    /// Upserts or deletes the target's Finance grant, same row-is-state rule as Phone.
    /// </summary>
    Task SetFinanceAsync(
        AuthSession session, string targetUid, bool granted, CancellationToken cancellationToken);
}

/// <summary>
/// PIN hashing; Iterations is stored alongside the hash so old PINs still verify after it changes.
/// </summary>
public interface IPinHasher
{
    /// <summary>
    /// Iteration count used for new hashes.
    /// </summary>
    int Iterations { get; }
    /// <summary>
    /// Hash the PIN with the stored salt and the stored iteration count.
    /// </summary>
    byte[] Hash(string pin, byte[] salt, int iterations);
    /// <summary>
    /// Fresh salt for each new PIN.
    /// </summary>
    byte[] NewSalt();
    /// <summary>
    /// Compare hashes through this member, not by element loop.
    /// </summary>
    bool Equal(byte[] left, byte[] right);
}

/// <summary>
/// Device-local stored PIN.
/// </summary>
public interface IPinStore
{
    /// <summary>
    /// Null means no PIN is set.
    /// </summary>
    Task<StoredPin?> LoadAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Replaces any stored PIN.
    /// </summary>
    Task SaveAsync(StoredPin pin, CancellationToken cancellationToken);
    /// <summary>
    /// Removes the stored PIN.
    /// </summary>
    Task ClearAsync(CancellationToken cancellationToken);
}

/// One user's last admin grants, persisted transactionally next to
/// their encrypted session so they survive any offline island: the
/// backend grant read works offline (cached readable projection), but
/// the same unreachability defeats the privileged grant reads, so they
/// need a durable fallback (#422/#576).
public interface IGrantsStore
{
    /// <summary>
    /// Loads this user's last saved grants, used when backend reads fail.
    /// </summary>
    Task<PermissionGrants> LoadAsync(string userId, CancellationToken cancellationToken);
    /// <summary>
    /// Replaces this user's saved grants.
    /// </summary>
    Task SaveAsync(string userId, PermissionGrants grants, CancellationToken cancellationToken);
    /// <summary>
    /// Drops this user's saved grants, so another account never sees them.
    /// </summary>
    Task ClearAsync(string userId, CancellationToken cancellationToken);
}
