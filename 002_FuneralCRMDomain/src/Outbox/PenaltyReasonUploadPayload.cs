namespace FuneralCRM.Domain.Outbox;

/// <summary>
/// Payload for <see cref="RemoteProgramNames.PenaltyReason"/> outbox operations.
/// Represents a snapshot of a FrPenaltyReason row for remote upsert.
/// </summary>
/// <param name="ReasonId">Local PK.</param>
/// <param name="Name">P_Name.</param>
/// <param name="DefaultAmount">P_DefaultAmount.</param>
/// <param name="Description">P_Description (nullable).</param>
/// <param name="IsActive">P_IsActive.</param>
/// <param name="UpdatedAt">P_UpdatedAt (ms).</param>
public sealed record PenaltyReasonUploadPayload(
    long ReasonId,
    string Name,
    long DefaultAmount,
    string? Description,
    bool IsActive,
    long UpdatedAt);
