/*
 * Turns task form text into a validated TaskRecord and back. ParseDue and FormatDue convert
 * between the due text and DateTimeOffset through BusinessTime. Validate checks a TaskDraft step
 * by step and returns the first failing message, or a record that keeps history fields from the
 * existing task. OrderOptions lists confirmed or in-progress orders, plus the kept current order
 * whatever its status, newest first.
 */
using System.Globalization;
using FuneralCRM.Domain.Orders;
using FuneralCRM.Domain.Time;

namespace FuneralCRM.Domain.Tasks;

public sealed record TaskOrderOption(long Id, string Title);

public static class TaskDraftRules
{
    /// <summary>
    /// Shared by ParseDue and FormatDue, so formatted text parses back; HH is 24-hour and each part
    /// needs two digits, so a day of 5 instead of 05 fails.
    /// </summary>
    public const string DueFormat = "dd.MM.yyyy HH:mm";

    /// <summary>Как <c>parseIsoDate</c> в диалоге эталона (локальное время оператора).</summary>
    public static DateTimeOffset? ParseDue(string? text)
    {
        var normalized = (text ?? string.Empty).Trim();
        if (normalized.Length == 0)
        {
            return null;
        }

        // Exact invariant matching ignores the machine's culture; any mismatch gives null, which
        // Validate reports as a format error.
        if (!DateTime.TryParseExact(normalized, DueFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var local))
        {
            return null;
        }

        return BusinessTime.FromBusiness(local);
    }

    public static string FormatDue(DateTimeOffset? dueAt)
    {
        if (dueAt is null)
        {
            return string.Empty;
        }

        return BusinessTime.ToBusiness(dueAt.Value).ToString(DueFormat, CultureInfo.InvariantCulture);
    }

    public static TaskValidationResult Validate(TaskDraft draft, TaskRecord? existing, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(draft);

        var title = (draft.Title ?? string.Empty).Trim();
        if (title.Length == 0)
        {
            return TaskValidationResult.Invalid("Введите название задачи.");
        }

        var orderId = draft.OrderId ?? 0;
        // For a new task existing?.OrderId is null, which matches "is not <= 0", so an order is
        // required; a blank order passes only when editing a record whose OrderId is zero or less.
        if (orderId <= 0 && existing?.OrderId is not <= 0)
        {
            return TaskValidationResult.Invalid("Выберите заказ.");
        }

        var dueText = (draft.DueText ?? string.Empty).Trim();
        var dueAt = ParseDue(dueText);
        // Uses the trimmed text because ParseDue also returns null for blank input, which is
        // allowed.
        if (dueText.Length > 0 && dueAt is null)
        {
            return TaskValidationResult.Invalid("Срок вводится как ДД.ММ.ГГГГ ЧЧ:ММ.");
        }

        if (draft.ReminderEnabled && draft.ReminderMinutes is null or <= 0)
        {
            return TaskValidationResult.Invalid("Укажите интервал напоминания в минутах.");
        }

        if (draft.ReminderEnabled && dueAt is null)
        {
            return TaskValidationResult.Invalid("Напоминание требует срока выполнения.");
        }

        // Creation, completion and last-reminder values come from existing, so an edit keeps them;
        // a new task gets default CreatedAt.
        var record = new TaskRecord(
            draft.Id ?? 0,
            orderId,
            draft.Type,
            draft.Status,
            title,
            draft.AssigneeName,
            draft.AssigneeUid,
            dueAt,
            string.IsNullOrWhiteSpace(draft.Notes) ? null : draft.Notes.Trim(),
            draft.ReminderMinutes,
            draft.ReminderEnabled,
            existing?.LastReminderAt,
            existing?.CreatedBy,
            existing?.CreatedAt ?? default,
            existing?.CompletedAt);

        // The record passes through TaskRules.WithStatus with now, and that result is what gets
        // returned.
        var normalized = TaskRules.WithStatus(record, draft.Status, now);
        return new TaskValidationResult(true, null, normalized);
    }

    /// <summary>Выбор заказа из полного реестра (эталон — в модалке, не только 30 строк).</summary>
    public static IReadOnlyList<TaskOrderOption> OrderOptions(
        IEnumerable<OrderListItem> orders,
        long? keepOrderId = null)
        => orders
            .Where(o => IsSelectable(o.Status) || (keepOrderId is { } keep && o.Id == keep))
            .OrderByDescending(o => o.CreatedAt)
            .Select(o => new TaskOrderOption(o.Id, OptionTitle(o)))
            .ToArray();

    /// <summary>
    /// Trimmed, case-insensitive match, so " confirmed " counts; a null status matches neither.
    /// </summary>
    private static bool IsSelectable(string? status)
        => string.Equals(status?.Trim(), "CONFIRMED", StringComparison.OrdinalIgnoreCase)
           || string.Equals(status?.Trim(), "IN_PROGRESS", StringComparison.OrdinalIgnoreCase);

    private static string OptionTitle(OrderListItem order)
        => OrderDisplayLabel.Format(order.CreatedAt, order.DeceasedName);
}
