/*
 * An immutable record of a signed-in user, holding identity, tokens, role, optional profile
 * fields, token expiry and tenant details.
 */
using FuneralCRM.Domain.Security;

namespace FuneralCRM.Application.Authentication;

public sealed record AuthSession(
    string UserId,
    string Email,
    string IdToken,
    string RefreshToken,
    UserRole Role,
    string? DisplayName,
    string? Phone,
    bool ProfileLoaded,
    DateTimeOffset? ExpiresAtUtc = null,
    string? TenantId = null,
    string? TenantName = null,
    string? Unp = null,
    IReadOnlyList<string>? Perms = null,
    string? SubscriptionStatus = null)
{
    /// <summary>
    /// True only when TenantId has non-whitespace text, so a null, empty or blank id all count as
    /// no tenant.
    /// </summary>
    public bool HasTenant => !string.IsNullOrWhiteSpace(TenantId);
}
