/*
 * Immutable value record holding one cemetery's fields, with optional district, address and
 * coordinates.
 */
namespace FuneralCRM.Domain.Outbox;

public sealed record CemeteryUploadPayload(
    long CemeteryId,
    string Name,
    string? District,
    string? Address,
    double? Latitude,
    double? Longitude,
    long CreatedAt,
    long UpdatedAt);
