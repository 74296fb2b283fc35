namespace FuneralCRM.Application.Authentication;

/// <summary>
/// What a re-read of the CurrentUsers node amounted to, so a not-yet-arrived profile is not the same as a failure.
/// </summary>
public enum ProfileRefreshOutcome
{
    /// <summary>
    /// Nothing changed, including when the profile has simply not arrived yet, which is not a
    /// failure.
    /// </summary>
    Unchanged,
    /// <summary>
    /// The profile was read again and it differs from the one held.
    /// </summary>
    Updated,
    /// <summary>
    /// The account has been deactivated, which is what IAccountDeactivationSink is told about.
    /// </summary>
    Deactivated,
    /// <summary>
    /// The session can no longer be used, so the user has to sign in again.
    /// </summary>
    SessionEnded
}
