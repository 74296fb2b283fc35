/*
 * Immutable value record holding a request's client details, status, assignment data and
 * timestamps.
 */
namespace FuneralCRM.Domain.Outbox;

/// <summary>
/// Only RequestId, Status and both timestamps are non-nullable; all other fields accept null.
/// </summary>
public sealed record RequestUploadPayload(
    long RequestId,
    string? ClientName,
    string? ClientPhone,
    string? Address,
    string? Source,
    string? Note,
    string Status,
    long? OrderId,
    string? AssignedToId,
    string? AssignedToName,
    string? AssignedById,
    string? AssignedByName,
    string? AssignmentStatus,
    string? AssignmentComment,
    long? AssignmentUpdatedAt,
    string? CancelReason,
    long CreatedAt,
    long UpdatedAt);
