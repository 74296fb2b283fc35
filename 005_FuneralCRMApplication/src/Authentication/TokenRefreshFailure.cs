namespace FuneralCRM.Application.Authentication;

/// <summary>
/// Why a refresh did not return a token, because the two cases demand opposite
/// things of the caller.
/// </summary>
/// <remarks>
/// A transient failure means the token is probably still good — discarding it
/// would log the user out over a dropped connection. A revoked token must be
/// discarded, and the login screen shown.
/// </remarks>
public enum TokenRefreshFailure
{
    /// <summary>Network, timeout or a 5xx — the token is probably still good.</summary>
    Transient,

    /// <summary>The token was refused; discard it and show the login.</summary>
    Revoked
}
