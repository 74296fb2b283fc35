/*
 * A refresh error carrying a TokenRefreshFailure value; its message text is the same for every
 * value.
 */
namespace FuneralCRM.Application.Authentication;

public sealed class TokenRefreshException : Exception
{
    public TokenRefreshException(TokenRefreshFailure failure)
        : base("Authentication token refresh failed.")
    {
        Failure = failure;
    }

    public TokenRefreshFailure Failure { get; }
}
