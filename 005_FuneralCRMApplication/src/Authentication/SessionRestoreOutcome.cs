namespace FuneralCRM.Application.Authentication;

/// <summary>
/// How a launch-time session restore resolved, for a page deciding whether to
/// show the application or the login.
/// </summary>
public enum SessionRestoreOutcome
{
    /// <summary>
    /// Nothing was remembered, so the login page is shown.
    /// </summary>
    NoSession,

    /// <summary>The token was renewed and the profile read.</summary>
    Restored,

    /// <summary>
    /// The network was unreachable, so the application opened on what was
    /// already on disk. The token is kept and renewed on the next launch.
    /// </summary>
    RestoredOffline,

    /// <summary>The token was refused and has been discarded.</summary>
    Revoked
}
