namespace FuneralCRM.Application.Authentication;

/// <summary>
/// Trades a stored refresh token for a fresh ID token.
/// </summary>
/// <remarks>
/// <para>
/// The refresh token is carried in the FORM BODY, as Firebase requires. It is
/// an account secret: the one place it is ever written is
/// <see cref="CrmEnvironment"/>'s request body, and it is never logged — the
/// trace records the message made and the status that came back, not the form.
/// </para>
/// <para>
/// <see cref="TokenRefreshResult.Succeeded"/> is the real answer, not the HTTP
/// status: Firebase reports a revoked or malformed token inside a 200 envelope.
/// </para>
/// </remarks>
public interface ITokenRefreshService
{
    /// <summary>
    /// Check TokenRefreshResult.Succeeded rather than the HTTP status, because a revoked token
    /// still arrives with a 200.
    /// </summary>
    Task<TokenRefreshResult> RefreshAsync(string refreshToken, CancellationToken cancellationToken);
}
