namespace FuneralCRM.Domain.Tasks;

/// <summary>
/// Вводимые пользователем поля задачи без идентификаторов организации
/// и пользователя, которые устанавливаются во время записи.
/// </summary>
public sealed record TaskDraft(
    long Id,
    long? OrderId,
    string Type,
    string Status,
    string Title,
    string? AssigneeUid,
    string? AssigneeName,
    string? DueText,
    string? Notes,
    bool ReminderEnabled,
    int? ReminderMinutes);
