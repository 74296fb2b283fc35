/*
 * Pure domain rules for the staff task list: status and type codes, Russian display titles,
 * filtering, search, ordering and status changes that return new records. Merge lays locally
 * pending edits and removals over the server's tasks and marks failed ones. It then runs the same
 * Apply pipeline, so plain lists and merged rows are filtered and sorted alike. Status checks go
 * through TaskStatuses.Same, which trims and ignores case, so "done " counts as DONE. Nothing here
 * holds state: callers pass the current time, the staff list and the id sets.
 */
using FuneralCRM.Domain.Staff;

namespace FuneralCRM.Domain.Tasks;

/// <summary>Current task list retained by the client.</summary>
public sealed record TasksSnapshot(
    IReadOnlyList<TaskRecord> Tasks,
    DateTimeOffset SynchronizedAtUtc,
    IReadOnlyList<StaffMember>? Staff = null)
{
    /// <summary>Who can receive a task: the synchronized staff list, or nobody when it is missing.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public IReadOnlyList<StaffMember> Assignable => Staff ?? Array.Empty<StaffMember>();
}

/// <summary>Task row with a pending flag; values remain immutable.</summary>
public sealed record TaskRow(TaskRecord Task, bool Pending, bool Failed = false);

/// <summary>Immutable task status change accepted by the local core.</summary>
public sealed record TaskStatusChange(long TaskId, string Status, DateTimeOffset? CompletedAt);

/// <summary>The stored task life-cycle (TECH-SPEC 4.6). Ending a task is a status, never a deletion.</summary>
public static class TaskStatuses
{
    /// <summary>
    /// Stored values need not match this casing, because every comparison goes through Same.
    /// </summary>
    public const string New = "NEW";
    public const string Assigned = "ASSIGNED";
    public const string InProgress = "IN_PROGRESS";
    public const string Done = "DONE";
    public const string Deleted = "DELETED";

    /// <summary>What an employee picks in the edit dialog.</summary>
    public static IReadOnlyList<string> Editable => [New, InProgress, Done];

    public static bool IsDone(string? status) => Same(status, Done);

    public static bool IsDeleted(string? status) => Same(status, Deleted);

    /// <summary>Still on somebody's list: everything but a done or deleted task.</summary>
    public static bool IsActive(string? status) => !IsDone(status) && !IsDeleted(status);

    /// <summary>
    /// A null status equals no code, so IsDone and IsDeleted are false for it and IsActive is true.
    /// </summary>
    internal static bool Same(string? status, string expected) =>
        string.Equals(status?.Trim(), expected, StringComparison.OrdinalIgnoreCase);
}

/// <summary>Task kinds (TECH-SPEC 4.6). The same set serves cabinet and the app.</summary>
public static class TaskTypes
{
    public const string Custom = "CUSTOM";
    public const string Ceremony = "CEREMONY";
    public const string Driver = "DRIVER";
    public const string Porters = "PORTERS";
    public const string Digging = "DIGGING";
    public const string Transport = "TRANSPORT";
    public const string CallBack = "CALL_BACK";

    /// <summary>What an employee can create; <see cref="CallBack"/> is not among them.</summary>
    public static IReadOnlyList<string> Editable =>
        [Custom, Ceremony, Driver, Porters, Digging, Transport];
}

/// <summary>Pure task list behaviour: filters, titles and safe status updates.</summary>
public static class TaskRules
{
    /// <summary>
    /// Overdue has a title and an Apply branch but is not offered as a chip here.
    /// </summary>
    public static IReadOnlyList<TaskFilter> Chips =>
        [TaskFilter.All, TaskFilter.New, TaskFilter.InProgress, TaskFilter.Done];

    /// <summary>
    /// The trimmed code is upper-cased before matching, so " driver" gives "Водитель". An unknown
    /// code is shown trimmed as written, and a null or blank one gets the generic task title.
    /// </summary>
    public static string TypeTitle(string? type) => type?.Trim().ToUpperInvariant() switch
    {
        "DRIVER" => "Водитель",
        "PORTERS" => "Грузчики/Санитары",
        "DIGGING" => "Копка могилы",
        "TRANSPORT" => "Транспорт",
        "CEREMONY" => "Священник",
        "CUSTOM" => "Задача",
        "CALL_BACK" => "Перезвонить",
        _ => string.IsNullOrWhiteSpace(type) ? "Задача" : type.Trim()
    };

    /// <summary>
    /// A blank status is titled as new, yet Apply's New filter does not match it; it shows only
    /// under All and the default active filter.
    /// </summary>
    public static string StatusTitle(string? status) => status?.Trim().ToUpperInvariant() switch
    {
        "NEW" => "Новая",
        "ASSIGNED" => "Назначена",
        "IN_PROGRESS" => "В работе",
        "DONE" => "Выполнено",
        "DELETED" => "Удалена",
        _ => string.IsNullOrWhiteSpace(status) ? "Новая" : status.Trim()
    };

    /// <summary>
    /// Any filter value not listed gets the "active" title, matching Apply's default branch that
    /// keeps tasks neither done nor deleted.
    /// </summary>
    public static string FilterTitle(TaskFilter filter) => filter switch
    {
        TaskFilter.All => "Все",
        TaskFilter.New => "Новые",
        TaskFilter.InProgress => "В работе",
        TaskFilter.Done => "Выполнено",
        TaskFilter.Overdue => "Просроченные",
        _ => "Активные",
    };

    /// <summary>
    /// The title wins, then the notes, then the type title. For example, a blank title, blank notes
    /// and type "DIGGING" give "Копка могилы".
    /// </summary>
    public static string DisplayTitle(TaskRecord task)
    {
        if (!string.IsNullOrWhiteSpace(task.Title))
        {
            return task.Title.Trim();
        }

        return string.IsNullOrWhiteSpace(task.Notes) ? TypeTitle(task.Type) : task.Notes.Trim();
    }

    /// <summary>
    /// Done and deleted tasks are never overdue. The comparison is strict, so a task due exactly at
    /// now is not yet overdue.
    /// </summary>
    public static bool IsOverdue(TaskRecord task, DateTimeOffset now) =>
        TaskStatuses.IsActive(task.Status) && task.DueAt is { } due && due < now;

    public static IReadOnlyList<TaskRecord> Apply(
        IEnumerable<TaskRecord> tasks, TaskFilter filter, DateTimeOffset now,
        long? orderId = null, string? searchQuery = null, IReadOnlyList<StaffMember>? staff = null)
    {
        // An empty normalized query switches the search off. A query with no letters or digits,
        // such as "--", also normalizes to empty.
        var query = Normalize(searchQuery);
        var directory = staff ?? Array.Empty<StaffMember>();
        // Deleted tasks are dropped before the filter switch, so even All never shows them. Search
        // compares normalized text against the display title, the directory name and the raw
        // assignee field. Dated tasks come first by earliest due date, and ties and undated tasks
        // go newest id first.
        return tasks
            .Where(task => orderId is null || task.OrderId == orderId)
            .Where(task => !TaskStatuses.IsDeleted(task.Status))
            .Where(task => filter switch
            {
                TaskFilter.All => true,
                TaskFilter.Done => TaskStatuses.IsDone(task.Status),
                TaskFilter.Overdue => IsOverdue(task, now),
                // A fresh task is waiting either to be assigned or to be picked up.
                TaskFilter.New => TaskStatuses.Same(task.Status, TaskStatuses.New)
                    || TaskStatuses.Same(task.Status, TaskStatuses.Assigned),
                TaskFilter.InProgress => TaskStatuses.Same(task.Status, TaskStatuses.InProgress),
                _ => TaskStatuses.IsActive(task.Status),
            })
            .Where(task => query.Length == 0
                || Normalize(DisplayTitle(task)).Contains(query, StringComparison.Ordinal)
                || Normalize(AssigneeTitle(task, directory)).Contains(query, StringComparison.Ordinal)
                || Normalize(task.Assignee).Contains(query, StringComparison.Ordinal))
            // A task without a due date stays after dated ones.
            .OrderBy(task => task.DueAt is null)
            .ThenBy(task => task.DueAt)
            .ThenByDescending(task => task.Id)
            .ToArray();
    }

    /// <summary>
    /// No order or search is passed, so a chip count covers every non-deleted task regardless of
    /// the current search.
    /// </summary>
    public static int CountFor(IEnumerable<TaskRecord> tasks, TaskFilter filter, DateTimeOffset now) =>
        Apply(tasks, filter, now).Count;

    /// <summary>
    /// Accept does not check this itself; it moves any task to IN_PROGRESS.
    /// </summary>
    public static bool CanAccept(TaskRecord task) =>
        TaskStatuses.Same(task.Status, TaskStatuses.New) || TaskStatuses.Same(task.Status, TaskStatuses.Assigned);

    public static bool CanComplete(TaskRecord task) => TaskStatuses.IsActive(task.Status);

    public static TaskRecord Accept(TaskRecord task, DateTimeOffset now) =>
        WithStatus(task, TaskStatuses.InProgress, now);

    public static TaskRecord Complete(TaskRecord task, DateTimeOffset now) =>
        WithStatus(task, TaskStatuses.Done, now);

    /// <summary>
    /// An existing CompletedAt is kept, so completing twice keeps the first time. Any non-done
    /// status clears it, so reopening a done task as IN_PROGRESS sets it to null.
    /// </summary>
    public static TaskRecord WithStatus(TaskRecord task, string status, DateTimeOffset now) =>
        task with
        {
            Status = status,
            CompletedAt = TaskStatuses.IsDone(status) ? task.CompletedAt ?? now : null,
        };

    /// <summary>Tasks the order should close with it: a finished order leaves nothing pending behind.</summary>
    public static IReadOnlyList<TaskRecord> CloseForCompletedOrder(
        IEnumerable<TaskRecord> tasks, long orderId, DateTimeOffset now) =>
        tasks.Where(task => task.OrderId == orderId)
            .Where(task => TaskStatuses.IsActive(task.Status))
            .Select(task => Complete(task, now))
            .ToArray();

    /// <summary>
    /// Layers overwrite by id in order: remote rows, then pending rows, then removals. A pending
    /// row replaces the remote one and takes its failed flag from failedIds.
    /// </summary>
    public static IReadOnlyList<TaskRow> Merge(
        IEnumerable<TaskRecord> remote,
        IEnumerable<TaskRecord> pending,
        IReadOnlySet<long> removedIds,
        TaskFilter filter,
        DateTimeOffset now,
        long? orderId = null,
        string? searchQuery = null,
        IReadOnlySet<long>? failedIds = null,
        IReadOnlyList<StaffMember>? staff = null)
    {
        var rows = new Dictionary<long, TaskRow>();
        foreach (var task in remote)
        {
            rows[task.Id] = new TaskRow(task, false);
        }

        foreach (var task in pending)
        {
            rows[task.Id] = new TaskRow(task, true, failedIds?.Contains(task.Id) ?? false);
        }

        foreach (var id in removedIds)
        {
            // A removal whose id failed and still has a row stays visible as pending and failed.
            // For example, remote task 5 with removedIds {5} and failedIds {5} keeps row 5.
            // Without the failed id, row 5 disappears.
            if (failedIds?.Contains(id) == true && rows.TryGetValue(id, out var row))
            {
                rows[id] = row with { Pending = true, Failed = true };
                continue;
            }

            rows.Remove(id);
        }

        // Apply returns bare records, so each is looked up again by id to restore its pending and
        // failed flags. The dictionary keeps ids unique, so the lookup finds one row.
        return Apply(rows.Values.Select(row => row.Task), filter, now, orderId, searchQuery, staff)
            .Select(task => rows[task.Id])
            .ToArray();
    }

    public static string DueTitle(TaskRecord task, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(task);
        if (task.DueAt is not { } due)
        {
            return "Без срока";
        }

        // The due time is shifted to business time and then formatted with the invariant culture,
        // so the text does not depend on the device's locale.
        var business = Time.BusinessTime.ToBusiness(due);
        var title = business.ToString(TimeFormat, System.Globalization.CultureInfo.InvariantCulture);
        return IsOverdue(task, now) ? $"Просрочена: {title}" : $"Срок: {title}";
    }

    public static string AssigneeTitle(TaskRecord task, IReadOnlyList<StaffMember> staff)
    {
        // The staff directory name for the assignee uid wins over the free-text assignee. When
        // both are missing or blank, the task reads as not assigned.
        return StaffDirectory.NameFor(staff, task.AssigneeUid)
            ?? (string.IsNullOrWhiteSpace(task.Assignee) ? "Не назначен" : task.Assignee.Trim());
    }

    /// <summary>
    /// A null time yields an empty string rather than a label.
    /// </summary>
    public static string CompletedTitle(DateTimeOffset? completedAt) =>
        completedAt is { } completed
            ? $"Завершена: {Time.BusinessTime.ToBusiness(completed).ToString(TimeFormat, System.Globalization.CultureInfo.InvariantCulture)}"
            : string.Empty;

    public static string ReminderTitle(bool enabled, int? minutes) => TaskReminders.Title(enabled, minutes);

    /// <summary>
    /// Null becomes empty, and only letters and digits survive lower-casing. For example, "Иванов
    /// И." becomes "иванови", so punctuation and spaces never affect a match.
    /// </summary>
    private static string Normalize(string? value) =>
        new string((value ?? string.Empty).Trim().ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    private const string TimeFormat = "dd.MM.yyyy HH:mm";
}
