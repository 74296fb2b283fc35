/*
 * The tokens, user id and lifetime returned by one refresh.
 */
namespace FuneralCRM.Application.Authentication;

public sealed record TokenRefreshResult(
    string UserId,
    string IdToken,
    string RefreshToken,
    TimeSpan Lifetime);
