namespace FuneralCRM.Application.Authentication;

/// <summary>
/// The one remembered login, per install — so anything else may ask whether
/// the app is signed in without reaching into UI or login internals.
/// </summary>
/// <remarks>
/// <para>
/// The app has exactly one session at a time: a device holds one phone number
/// and backs one account, and the tenant store is already global rather than
/// per-session. So this store is not keyed by the sign-in navigation parameter
/// key, deliberately, and it does not take one.
/// </para>
/// </remarks>
public interface IAuthSessionStore
{
    /// <summary>
    /// Replaces any previously remembered session, because the store holds only one at a time.
    /// </summary>
    Task SaveAsync(AuthSession session, CancellationToken cancellationToken);

    /// <summary>
    /// Returns the remembered session, or <see langword="null"/> when there is
    /// none — never fails, because the only thing worth doing with a store that
    /// cannot be read is behaving as though nothing were remembered, which is a
    /// logged-out first launch and is the correct outcome anyway.
    /// </summary>
    Task<AuthSession?> LoadAsync(CancellationToken cancellationToken);

    /// <summary>
    /// After this, LoadAsync returns null, which is the same state as a logged-out first launch.
    /// </summary>
    Task ClearAsync(CancellationToken cancellationToken);
}
