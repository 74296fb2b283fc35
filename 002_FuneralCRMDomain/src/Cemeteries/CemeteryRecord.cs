namespace FuneralCRM.Domain.Cemeteries;

/// <summary>
/// A burial ground held in the local cemeteries cache.
/// </summary>
public sealed record CemeteryRecord(
    long Id,
    string Name,
    string? District = null,
    string? Address = null,
    double? Latitude = null,
    double? Longitude = null,
    System.DateTimeOffset CreatedAt = default,
    System.DateTimeOffset UpdatedAt = default,
    bool PendingUpload = false);
