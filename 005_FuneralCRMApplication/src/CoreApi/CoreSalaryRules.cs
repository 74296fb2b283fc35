using System.Globalization;

namespace FuneralCRM.Application.CoreApi;

/// <summary>
/// Чистые правила: видимость по правам, заголовки типов, формат рублей и summary по
/// сотрудникам.
/// </summary>
public static class CoreSalaryRules
{
    /// <summary>
    /// TypeTitle maps these same four codes. Keep the two in step when adding a type.
    /// </summary>
    public static readonly string[] Types = ["WORK", "BONUS", "PENALTY", "ADJUSTMENT"];

    /// <summary>Видеть всю ведомость по заказам могут только роли с финансовым доступом.</summary>
    public static bool SeesAll(IReadOnlySet<string> perms)
        => perms.Contains("canSeeFinancials");

    /// <summary>Ручные начисления/штрафы доступны роли (WRITE) и только с отдельным правом.</summary>
    public static bool CanManage(IReadOnlySet<string> perms, bool canWrite)
        => canWrite && perms.Contains("canManageSalary");

    /// <summary>
    /// Any unknown type gets the generic title instead of failing.
    /// </summary>
    public static string TypeTitle(string type) => type switch
    {
        "WORK"       => "Начисление за работу",
        "BONUS"      => "Премия",
        "PENALTY"    => "Штраф",
        "ADJUSTMENT" => "Корректировка",
        _            => "Запись",
    };

    /// <summary>Сумма в копейках → «1 234,56 руб.» с неразрывными пробелами группировки.</summary>
    public static string Money(long cents)
    {
        // Math.Abs throws OverflowException for long.MinValue, so that amount cannot be formatted.
        var abs = Math.Abs(cents);
        // Clone is required because the culture's NumberFormat is read-only, and setting the
        // separator on it directly would throw.
        var fmt = (NumberFormatInfo)CultureInfo.GetCultureInfo("ru-RU").NumberFormat.Clone();
        fmt.NumberGroupSeparator = " ";
        // The sign is the typographic minus (U+2212), not a hyphen, and it goes before the whole
        // amount. For example, -123456 becomes "−1 234,56 руб.".
        return (cents < 0 ? "−" : "")
               + (abs / 100).ToString("#,0", fmt) + "," + (abs % 100).ToString("00", CultureInfo.InvariantCulture)
               + " руб.";
    }

    /// <summary>
    /// Сводка по записям (опционально в окне [<paramref name="from"/>, <paramref name="to"/>) по
    /// <c>date</c>): по сотруднику — начислено (всё, кроме PENALTY), штрафы, выплачено/не выплачено
    /// и число записей. Сортировка — по staffId (ordinal).
    /// </summary>
    public static IReadOnlyList<Summary> Summarize(
        IEnumerable<CoreSalaryRecord> rows, DateTimeOffset? from = null, DateTimeOffset? to = null)
        => rows
            .Where(r =>
                (from is null || (r.Date is { } d && d >= from)) &&
                (to is null || (r.Date is { } d2 && d2 < to)))
            .GroupBy(r => r.StaffId, StringComparer.Ordinal)
            .Select(g => new Summary(
                g.Key,
                g.Where(r => r.Type != "PENALTY").Sum(r => r.AmountCents),
                g.Where(r => r.Type == "PENALTY").Sum(r => r.AmountCents),
                g.Where(r => r.IsPaid).Sum(r => r.AmountCents),
                g.Where(r => !r.IsPaid).Sum(r => r.AmountCents),
                g.Count()))
            .OrderBy(s => s.StaffId, StringComparer.Ordinal)
            .ToArray();

    /// <summary>Календарный месяц по смещению переданного момента, [начало, начало следующего).</summary>
    public static (DateTimeOffset From, DateTimeOffset To) Month(DateTimeOffset now)
    {
        // The start keeps the caller's offset, so 23:30 on the 15th at +03:00 gives the 1st at
        // 00:00 +03:00. AddMonths rolls December over into January of the next year.
        var start = new DateTimeOffset(now.Year, now.Month, 1, 0, 0, 0, now.Offset);
        return (start, start.AddMonths(1));
    }

    /// <summary>Сводка по сотруднику (всё в копейках).</summary>
    public sealed record Summary(
        string StaffId, long AccruedCents, long PenaltyCents, long PaidCents, long UnpaidCents, int Count);
}
