namespace FuneralCRM.Domain.Outbox;

/// <summary>
/// Inner payload for a TASK upload operation.
/// </summary>
public sealed record TaskUploadPayload(
    long TaskId,
    long OrderId,
    string Type,
    string Status,
    string Title,
    string? Assignee,
    string? AssigneeUid,
    long? DueAt,
    string? Notes,
    int? ReminderMinutes,
    bool ReminderEnabled,
    string CreatedBy,
    long CreatedAt,
    long? CompletedAt,
    long? LastReminderAt = null);
