namespace FuneralCRM.Domain.Tasks;

/// <summary>
/// Вводимые пользователем поля задачи без идентификаторов организации
/// и пользователя, которые устанавливаются во время записи.
/// </summary>
/// <remarks>Параметры черновика задачи (диалог эталона), без RTDB.</remarks>
public sealed record TaskDraft(
    long? Id,
    long? OrderId,
    string? Title,
    string? Type,
    string? Status,
    string? AssigneeUid,
    string? AssigneeName,
    string? DueText = null,
    string? Notes = null,
    int? ReminderMinutes = null,
    bool ReminderEnabled = false);
