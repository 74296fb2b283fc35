/*
 * A named penalty type with its default amount, an active flag and a pending-upload marker.
 */
namespace FuneralCRM.Domain.Salary;

public sealed record PenaltyReason(
    long Id,
    string Name,
    long DefaultAmount,
    string? Description = null,
    bool IsActive = true,
    DateTimeOffset UpdatedAt = default,
    bool PendingUpload = false);
