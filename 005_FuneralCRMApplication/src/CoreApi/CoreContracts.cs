/*
 * Immutable records describe a Core API login (token, expiry, user) and the tenant context whose
 * country and service rights CanOpen checks.
 */
namespace FuneralCRM.Application.CoreApi;

public sealed record CoreCountry(
    string CountryCode,
    string CountryPackVersion,
    string Currency,
    string Timezone,
    string TaxIdType,
    bool DocumentsReady,
    int SchemaVersion);

public sealed record CoreService(
    string Status,
    DateTimeOffset? EndsAt,
    int? SeatsLimit,
    bool CanRead,
    bool CanWrite);

public sealed record CoreOrganization(
    string TenantId,
    string TenantName,
    string Unp,
    string Role,
    string[] Perms,
    CoreCountry Country,
    CoreService Service);

public sealed record CoreContext(
    string State,
    CoreOrganization Organization)
{
    /// <summary>
    /// True only when state is ready or read_only, every country field matches the BY pack values
    /// exactly, and the service is readable. Write access must match the state, so read_only with
    /// CanWrite true gives false. A null Organization fails the pattern before Service is read.
    /// </summary>
    public bool CanOpen =>
        State is "ready" or "read_only" &&
        Organization?.Country is { CountryCode: "BY", CountryPackVersion: "BY-1", SchemaVersion: 1, Currency: "BYN", Timezone: "Europe/Minsk", TaxIdType: "UNP" } &&
        Organization.Service is { CanRead: true } &&
        (State == "ready" ? Organization.Service.CanWrite : Organization.Service.CanWrite == false);
}

public sealed record CoreCredentials(
    string Token,
    DateTimeOffset ExpiresAt,
    CoreUser User,
    string Backend = "core-api-v1");

public sealed record CoreLogin(
    string Token,
    DateTimeOffset ExpiresAt,
    CoreUser User,
    CoreContext Context);
