using System.Globalization;
using System.Text.Json;
using FuneralCRM.Domain.Time;

namespace FuneralCRM.Application.CoreApi;

/// <summary>
/// Pure decision rules for the Core app's home screens (spec
/// docs/superpowers/specs/2026-05-30-core-home-blocks-design.md). No sockets, no
/// clock, no UI — the shell injects time and transport, so these run everywhere.
/// </summary>
public static class CoreHomeBlocks
{
    public const string Title = "FuneralPro";
    public const string Subtitle = "Управление организацией";
    public const string TasksTitle = "Задачи";
    public static readonly IReadOnlyList<(CoreTaskFilter Filter, string Label)> TaskFilters =
    [
        (CoreTaskFilter.All, "Все"),
        (CoreTaskFilter.New, "Новые"),
        (CoreTaskFilter.InProgress, "В работе"),
        (CoreTaskFilter.Done, "Выполнено"),
    ];
    /// <summary>
    /// Compared against the active count in TasksTrailing: with 3 active tasks the trailing link
    /// reads «Все 3», with 2 or fewer it reads «Все задачи».
    /// </summary>
    public const int TaskLimit = 2;
    public const string TasksEmptyTitle = "Активных задач нет";
    public const string TasksEmptySubtitle = "Новые задачи появятся здесь";
    public const string TasksLoadingTitle = "Загружаем задачи…";
    public const string TasksFailedTitle = "Не удалось загрузить задачи";
    public const string TasksFailedSubtitle = "Повторим автоматически при следующем обновлении";

    /// <summary>«Все задачи» up to the limit; exactly «Все N» once the count is above it.</summary>
    public static string TasksTrailing(int? activeCount) =>
        activeCount is > TaskLimit ? $"Все {activeCount}" : TasksPageTitle;
    /// <summary>
    /// Also the fallback trailing text of TasksTrailing, including when the count is null.
    /// </summary>
    public const string TasksPageTitle = "Все задачи";
    public const string StockEmptyTitle = "Дефицита нет";
    public const string StockEmptySubtitle = "Нулевых и отрицательных остатков сейчас нет";
    public const string StockLoadingTitle = "Загружаем остатки…";
    public const string Unit = "шт";
    public const string Currency = "руб.";

    public const string KnowledgeKicker = "РАБОЧАЯ БИБЛИОТЕКА";
    public const string KnowledgeTitle = "База знаний";
    public const string KnowledgeSubtitle = "Инструкции, контакты и рабочие регламенты";
    public const string KnowledgeOpen = "Открыть";

    /// <summary>Throws when the id, title, type or status is missing or not a
    /// string (a schema violation the caller must surface as a sync error); maps
    /// <c>dueAt</c> through the invariant-culture offset parser, a missing or
    /// unparseable value reads as absent. <c>assignee</c>/<c>orderId</c> are
    /// absent-tolerant (absent or non-string reads as null; an empty or
    /// whitespace assignee reads as null too); <c>deleted: true</c> returns null
    /// (a removed task).</summary>
    public static CoreHomeTask DecodeTask(JsonElement data)
    {
        if (data.ValueKind != JsonValueKind.Object) throw new CoreApiException("invalid_task");
        // Only a literal true marks a removed task; "deleted": false, a string or a number falls
        // through and the task is decoded normally.
        if (data.TryGetProperty("deleted", out var deleted) && deleted.ValueKind == JsonValueKind.True)
            return null;
        // Optional returns null for an absent or non-string dueAt, and TryParse of null fails, so
        // both read as absent. AssumeUniversal treats an offset-less "2024-01-01T10:00" as UTC,
        // not local time.
        DateTimeOffset? due = DateTimeOffset.TryParse(
            Optional("dueAt"),
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal,
            out var parsed)
            ? parsed
            : null;
        // Kept in a local so the whitespace test and the stored value come from one read.
        var assignee = Optional("assignee");
        return new CoreHomeTask(
            Required("id"), Required("title"), Required("type"),
            Required("status"), due,
            string.IsNullOrWhiteSpace(assignee) ? null : assignee,
            Optional("orderId"),
            OrderLabel(data));

        // Local functions close over data; each required key throws on absence or a non-string
        // value, so a numeric id is a schema violation.
        string Required(string key) =>
            data.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : throw new CoreApiException("invalid_task");

        string Optional(string key) =>
            data.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
    }

    /// <summary>The server's display label for the owning order — absent or
    /// JSON null reads as null (no link); a non-string, a value longer than
    /// the 300-char server cap, or anything containing a control character
    /// (CR/LF/TAB included) throws <see cref="CoreApiException"/>; a blank
    /// label reads as null. The SERVER owns the label — the shell never
    /// recomposes it from raw fields. (Spec §6)</summary>
    public static string OrderLabel(JsonElement data)
    {
        // A missing key and an explicit JSON null both read as no link; only a present non-null
        // value is validated.
        if (!data.TryGetProperty("orderDisplayLabel", out var label)
            || label.ValueKind == JsonValueKind.Null)
            return null;
        // The 300 cap is checked before the control-character scan, so an overlong label throws
        // without being scanned. A label of exactly 300 chars passes.
        if (label.ValueKind != JsonValueKind.String
            || label.GetString() is not { Length: <= 300 } raw
            || raw.Any(char.IsControl))
            throw new CoreApiException("invalid_task");
        // Whitespace-only is checked after validation, so "  " reads as null but "a\tb" still
        // throws.
        return string.IsNullOrWhiteSpace(raw) ? null : raw;
    }

    /// <summary>Sort: dueAt ascending (absent last), ties title ordinal.</summary>
    public static IReadOnlyList<CoreHomeTask> Sorted(IEnumerable<CoreHomeTask> tasks) =>
        tasks.OfType<CoreHomeTask>()
            .OrderBy(t => t.DueAt == null).ThenBy(t => t.DueAt).ThenBy(t => t.Title, StringComparer.Ordinal)
            .ToArray();

    /// <summary>Status filter for the «Все задачи» screen.</summary>
    public static IReadOnlyList<CoreHomeTask> Filter(IEnumerable<CoreHomeTask> tasks, CoreTaskFilter filter) =>
        tasks.Where(t => filter switch
        {
            CoreTaskFilter.New => string.Equals(t.Status, "NEW", StringComparison.OrdinalIgnoreCase),
            CoreTaskFilter.InProgress => string.Equals(t.Status, "IN_PROGRESS", StringComparison.OrdinalIgnoreCase),
            CoreTaskFilter.Done => string.Equals(t.Status, "DONE", StringComparison.OrdinalIgnoreCase),
            _ => true,
        }).ToArray();

    /// <summary>Sort excluding DONE, for the home tile.</summary>
    public static IReadOnlyList<CoreHomeTask> Active(IEnumerable<CoreHomeTask> tasks) =>
        tasks
            .OfType<CoreHomeTask>()
            .Where(t => !string.Equals(t.Status, "DONE", StringComparison.OrdinalIgnoreCase))
            .OrderBy(t => t.DueAt == null).ThenBy(t => t.DueAt).ThenBy(t => t.Title, StringComparer.Ordinal)
            .ToArray();

    /// <summary>403 hides the tile, no snapshot and no error is Loading,
    /// a stored snapshot wins over a failed refresh (ready), no snapshot and a
    /// failing sync is Failed.</summary>
    public static CoreHomeTasksState TasksState(IReadOnlyList<CoreHomeTask> lastGood, int? lastErrorStatus) =>
        lastErrorStatus == 403 ? CoreHomeTasksState.Hidden
        : lastGood == null ? (lastErrorStatus == null ? CoreHomeTasksState.Loading : CoreHomeTasksState.Failed)
        : CoreHomeTasksState.Ready;

    /// <summary>«Активных: N · Просрочено: M» — M counts the given set with the
    /// same rule as <see cref="IsOverdue"/>.</summary>
    public static string TasksSummary(IReadOnlyList<CoreHomeTask> tasks, DateTimeOffset now) =>
        $"Активных: {tasks.Count} · Просрочено: {tasks.Count(t => IsOverdue(t, now))}";

    /// <summary>
    /// Null code maps to "Задача" through the default arm; matching is trimmed and
    /// case-insensitive.
    /// </summary>
    public static string TaskType(string code) => code?.Trim().ToUpperInvariant() switch
    {
        "DRIVER" => "Водитель",
        "PORTERS" => "Носильщики",
        "DIGGING" => "Копка",
        "TRANSPORT" => "Транспорт",
        "CEREMONY" => "Церемония",
        _ => "Задача",
    };

    /// <summary>
    /// Unknown codes are shown as given, untrimmed; a null code shows as an empty string.
    /// </summary>
    public static string TaskStatus(string code) => code?.Trim().ToUpperInvariant() switch
    {
        "NEW" => "Новая",
        "ASSIGNED" => "Назначена",
        "ACCEPTED" => "Принята",
        "IN_PROGRESS" => "В работе",
        "DECLINED" => "Отклонена",
        "CANCELED" or "CANCELLED" => "Отменена",
        "COMPLETED" or "DONE" => "Выполнено",
        _ => code ?? "",
    };

    /// <summary>Spec table; overdue-red is #E53935 (not the toast #C62828).</summary>
    public static string TaskDotColor(CoreHomeTask task, DateTimeOffset now) =>
        IsOverdue(task, now) ? "#E53935"
        : task.Status.ToUpperInvariant() switch
        {
            "IN_PROGRESS" => "#F59E0B",
            "NEW" or "ASSIGNED" => "#2563EB",
            _ => "#29B83F",
        };

    /// <summary>Overdue = dueAt in the past — the one rule for the dot color and the summary count.</summary>
    public static bool IsOverdue(CoreHomeTask task, DateTimeOffset now)
    {
        // Comparison is strict, so a task due exactly at now is not overdue yet.
        var due = task.DueAt;
        return due is not null && due.Value < now;
    }

    public static string TaskTitle(CoreHomeTask task)
    {
        // Throws if Title is null; DecodeTask always supplies a non-null title. The Type
        // comparison is case-sensitive and untrimmed, so "driver" as title with type "DRIVER" is
        // kept as typed.
        var t = task.Title.Trim();
        return t.Length == 0 || t == task.Type ? TaskType(task.Type) : t;
    }

    public static string TaskSubtitle(CoreHomeTask task, DateTimeOffset now)
    {
        // With no due date the assignee is shown instead; only when both are absent does "Без
        // срока" appear.
        if (task.DueAt is not { } due) return task.Assignee ?? "Без срока";
        var when = Relative(due, now);
        return IsOverdue(task, now) ? "Просрочено: " + when : when;
    }

    public static string Relative(DateTimeOffset at, DateTimeOffset now)
    {
        // at == now counts as future, but a zero gap hits the under-a-minute branch first.
        var past = at < now;
        var gap = past ? now - at : at - now;
        // Under one minute the future wording is fixed: a gap of 30 s reads "через минуту", not
        // "через 0 мин.".
        if (gap.TotalMinutes < 1) return past ? "только что" : "через минуту";
        // Each unit truncates: a 90-minute gap gives "1 ч.", a 47-hour gap gives "1 дн.".
        var span = gap.TotalHours < 1 ? $"{(long)gap.TotalMinutes} мин."
            : gap.TotalDays < 1 ? $"{(long)gap.TotalHours} ч."
            : $"{(long)gap.TotalDays} дн.";
        return past ? span + " назад" : "через " + span;
    }

    /// <summary>Negative beats out/zero: a deficit flag must not hide a negative balance.</summary>
    public static CoreHomeStockStatus StockStatus(decimal quantity, bool flaggedOut) =>
        quantity < 0m ? CoreHomeStockStatus.Minus
        : flaggedOut || quantity == 0m ? CoreHomeStockStatus.None
        : CoreHomeStockStatus.Ok;

    /// <summary>
    /// Ok falls to the default arm, as does any unlisted value.
    /// </summary>
    public static string StockLabel(CoreHomeStockStatus status) => status switch
    {
        CoreHomeStockStatus.Minus => "Минус на складе",
        CoreHomeStockStatus.None => "Нет в наличии",
        _ => "В наличии",
    };

    /// <summary>
    /// Only Minus is red; None and Ok both get amber, so callers are expected to show Ok rows
    /// sparingly.
    /// </summary>
    public static string StockColor(CoreHomeStockStatus status) =>
        status == CoreHomeStockStatus.Minus ? "#E53935" : "#F59E0B";

    /// <summary>
    /// Number formatting is delegated to CoreStockProjection; only the unit suffix is added here.
    /// </summary>
    public static string QuantityText(decimal quantity) =>
        CoreStockProjection.QuantityText(quantity) + " шт";

    /// <summary>The server-link line under the tiles, composed from already-persisted
    /// meta facts only: never synced / fresh bootstrap → "Подключаемся…"; a
    /// syncedAt with no error → green "на связи · обновлено …"; a syncedAt WITH an
    /// error → "недоступен · данные от {data}"; an error with no syncedAt →
    /// "Сервер FuneralPro недоступен". A 401/403 session-ended outcome overrides
    /// all of that, whatever the freshness — the exact spec copy.</summary>
    public static string ServerStatus(DateTimeOffset? syncedAt, int? errorStatus, DateTimeOffset now) =>
        errorStatus is 401 or 403 ? "Сервер FuneralPro: сеанс завершён — войдите снова"
        : syncedAt is not { } synced ? (errorStatus == null ? "Подключаемся к серверу FuneralPro…" : "Сервер FuneralPro недоступен")
        : errorStatus == null
            ? "Сервер FuneralPro на связи · обновлено " + (now - synced < TimeSpan.FromMinutes(1) ? "только что" : Relative(synced, now))
            : $"Сервер FuneralPro недоступен · данные от {BusinessTime.ToBusiness(synced):dd.MM HH:mm}";
}
