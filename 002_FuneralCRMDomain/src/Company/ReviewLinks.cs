namespace FuneralCRM.Domain.Company;

/// <summary>
/// Public review profiles for one location.
/// </summary>
public sealed record ReviewLinks(
    string Slug,
    string District,
    string? Yandex = null,
    string? Google = null,
    string? Site = null,
    string? PageUrl = null);
