namespace FuneralCRM.Domain.Tasks;

/// <summary>
/// Запись <c>tasks/{id}</c> из RTDB (как <c>FsTask</c> в Angular), без доменного состояния.
/// Время — UTC; отображение — <see cref="FuneralCRM.Domain.Time.BusinessTime"/>.
/// </summary>
public sealed record TaskRecord(
    long Id,
    long OrderId,
    string Type,
    string Status,
    string Title = "",
    string? Assignee = null,
    string? AssigneeUid = null,
    DateTimeOffset? DueAt = null,
    string? Notes = null,
    int? ReminderMinutes = null,
    bool ReminderEnabled = false,
    DateTimeOffset? LastReminderAt = null,
    string? CreatedBy = null,
    DateTimeOffset CreatedAt = default,
    DateTimeOffset? CompletedAt = null);

/// <summary>
/// Task is set only when IsValid is true. ErrorMessage is set only when it is false.
/// </summary>
public sealed record TaskValidationResult(
    bool IsValid,
    string? ErrorMessage,
    TaskRecord? Task)
{
    /// <summary>
    /// Always invalid, with no task.
    /// </summary>
    public static TaskValidationResult Invalid(string message) => new(false, message, null);
}
