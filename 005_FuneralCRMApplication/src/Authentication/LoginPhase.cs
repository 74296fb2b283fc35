namespace FuneralCRM.Application.Authentication;

/// <summary>
/// Where a login attempt has got to, for a ProgressBar showing phase names the
/// user actually reads as they happen.
/// </summary>
public enum LoginPhase
{
    /// <summary>Nothing has been attempted — the fields are empty.</summary>
    Initial,

    /// <summary>The page is checking the e-mail and password shape.</summary>
    Validating,

    /// <summary>Firebase Auth is being asked whether the credentials are valid.</summary>
    Authenticating,

    /// <summary>
    /// Which tenant the account belongs to and whether its service is active
    /// is being resolved.
    /// </summary>
    ResolvingTenant,

    /// <summary>The user's profile is being read.</summary>
    LoadingProfile,

    /// <summary>Navigation to the application is happening.</summary>
    StartingShell,

    /// <summary>Every phase has passed.</summary>
    Authenticated,

    /// <summary>
    /// The attempt stopped. The matching LoginOutcome says why.
    /// </summary>
    Error
}
