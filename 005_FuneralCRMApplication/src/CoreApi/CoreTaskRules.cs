using System.Collections.Immutable;
using FuneralCRM.Domain.Tasks;

namespace FuneralCRM.Application.CoreApi;

/// <summary>
/// What the Core task screens may offer and how a task form is checked before it is sent.
/// </summary>
public static class CoreTaskRules
{
    /// <summary>The kinds a task can be created with, the same set as the app's own tasks.</summary>
    public static readonly ImmutableArray<string> AllTaskTypes = [.. TaskTypes.Editable];

    public static string LabelFor(string type) => TaskRules.TypeTitle(type);

    /// <summary>Tasks are created only while the organization's service takes writes.</summary>
    public static bool CanCreate(CoreOrganization? organization) => organization is { Service.CanWrite: true };

    /// <summary>Choosing the assignee needs the right to assign workers, as on an order.</summary>
    public static bool CanAssign(CoreOrganization? organization) =>
        CanCreate(organization) && organization!.Perms.Contains("canAssignWorkers");

    /// <summary>The status actions a task allows: a new task can be started, a started one completed (asked first).</summary>
    public static IReadOnlyList<CoreTaskAction> Actions(string status) => status?.Trim().ToUpperInvariant() switch
    {
        "NEW" => [new CoreTaskAction("Начать", "start", false)],
        "IN_PROGRESS" => [new CoreTaskAction("Завершить", "complete", true)],
        _ => [],
    };

    /// <summary>Throws a <see cref="CoreApiException"/> naming the first thing wrong with the form.</summary>
    public static void Validate(CoreTaskDraft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        if (string.IsNullOrWhiteSpace(draft.Title)) throw new CoreApiException("task_title_required");
        if (!AllTaskTypes.Contains(draft.Type)) throw new CoreApiException("invalid_task_type");
        // A reminder fires a set time before the due moment, so it needs one.
        if (draft.ReminderEnabled && (draft.DueAt is null || draft.ReminderMinutes is not > 0))
            throw new CoreApiException("reminder_requires_due");
    }

    public static string ErrorText(CoreApiException error) => Text(error.Code);

    private static string Text(string? code) => code switch
    {
        "task_title_required" => "Укажите, что нужно сделать.",
        "invalid_task_type" => "Выберите тип задачи.",
        "reminder_requires_due" => "Для напоминания укажите срок задачи.",
        "forbidden" or "permission_denied" or null => "Недостаточно прав.",
        _ => "Не удалось сохранить задачу. Проверьте данные.",
    };

    /// <summary>
    /// A refusal keeps its own text, a conflict asks for the list to be reloaded, and an open
    /// outcome gets <paramref name="unknownMessage"/>.
    /// </summary>
    public static (CoreMutationOutcome Outcome, string Message) WriteFailure(Exception error, string unknownMessage)
    {
        var (outcome, message) = CoreMutationFailure.Classify(error, Text);
        return outcome switch
        {
            CoreMutationOutcome.Rejected => (outcome, message),
            CoreMutationOutcome.Conflict => (outcome, "Задачу уже изменили. Список обновлён."),
            _ => (outcome, unknownMessage),
        };
    }
}
