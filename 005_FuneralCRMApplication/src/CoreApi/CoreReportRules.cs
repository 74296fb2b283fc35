/*
 * Computes report windows and turns server summaries into display values. Period presets and
 * custom dates become half-open [from, to) windows of local midnights in a zone, Minsk by default.
 * Query sends these windows to the server as UTC, while Days, BucketCount and BucketLabels read
 * them back as local calendar dates and chart columns. Parse converts the summary JSON into slices
 * with money in cents. Conversion, AveragePayment, Delta and Money then derive the displayed
 * figures, and null always shows as a dash.
 */
namespace FuneralCRM.Application.CoreApi;

using System.Globalization;
using System.Text.Json;

/// <summary>Правила отчётов: окна, пресеты, PDF.</summary>
public static class CoreReportRules
{
    /// <summary>Пресет «Период»: произвольные календарные даты.</summary>
    public const string CustomTitle = "Период";
    /// <summary>Сервер отчётов держит произвольный интервал до ~366 календарных дней (тот же лимит).</summary>
    public const int MaxCustomDays = 366;

    public enum Period { Day, Week, Month, ThirtyDays, Year }

    /// <summary>
    /// Year and any other value fall to the last arm.
    /// </summary>
    public static string Title(Period p) => p switch
    {
        Period.Day => "День", Period.Week => "Неделя", Period.Month => "Месяц",
        Period.ThirtyDays => "30 дней", _ => "Год"
    };

    public static string ChipTitle(Period p) => p == Period.Day ? "Сегодня" : Title(p);

    /// <summary>
    /// Each read looks the zone up again: first the IANA id, then the Windows id. If neither
    /// exists, the second lookup's exception propagates.
    /// </summary>
    public static TimeZoneInfo Minsk
    {
        get
        {
            try { return TimeZoneInfo.FindSystemTimeZoneById("Europe/Minsk"); }
            catch (TimeZoneNotFoundException) { return TimeZoneInfo.FindSystemTimeZoneById("Belarus Standard Time"); }
        }
    }

    /// <summary>[from, toExcluded) — полуинтервал, same as server.</summary>
    public static (DateTimeOffset From, DateTimeOffset To) Range(Period p, DateTimeOffset now, TimeZoneInfo? zone = null)
    {
        zone ??= Minsk;
        var local = TimeZoneInfo.ConvertTime(now, zone);
        var today = local.Date;
        // Pairs a local midnight with the offset the zone has at that moment, so the window starts
        // at local midnight, not at UTC midnight.
        DateTimeOffset At(DateTime d) => new(d, zone.GetUtcOffset(d));
        // Week and ThirtyDays count back from today inclusive (7 and 30 days), and Month runs from
        // the first of the month through today. Year covers 12 whole months: in any month M, the
        // window goes from the first of M-11 to the first of M+1, which includes the rest of the
        // current month.
        return p switch
        {
            Period.Day => (At(today), At(today.AddDays(1))),
            Period.Week => (At(today.AddDays(-6)), At(today.AddDays(1))), // последние 7 дней с сегодня
            Period.ThirtyDays => (At(today.AddDays(-29)), At(today.AddDays(1))),
            Period.Month => (At(new DateTime(today.Year, today.Month, 1)), At(today.AddDays(1))),
            _ => (At(new DateTime(today.Year, today.Month, 1).AddMonths(-11)), At(new DateTime(today.Year, today.Month, 1).AddMonths(1))),
        };
    }

    public static IReadOnlyDictionary<string, string> Query((DateTimeOffset From, DateTimeOffset To) r, int? buckets = null)
    {
        var q = new Dictionary<string, string>
        {
            ["from"] = r.From.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
            ["to"] = r.To.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
        };
        // The requested column count is clamped to 1..366, so 0 becomes 1 and 500 becomes 366.
        if (buckets.HasValue)
            q["buckets"] = Math.Clamp(buckets.Value, 1, MaxCustomDays).ToString(CultureInfo.InvariantCulture);
        return q;
    }

    /// <summary>С + по выбранным датам: [from, to+1 день) в Минске.</summary>
    public static (DateTimeOffset From, DateTimeOffset To)? CustomRange(DateOnly from, DateOnly to, TimeZoneInfo? zone = null)
    {
        DateTimeOffset At(DateOnly d) { var dt = d.ToDateTime(TimeOnly.MinValue); return new(dt, (zone ?? Minsk).GetUtcOffset(dt)); }
        // The day count is inclusive. Equal dates give 1 day, and dates 365 days apart give 366,
        // which is still allowed; an end before the start or a longer span gives null.
        if (to < from || to.DayNumber - from.DayNumber + 1 > MaxCustomDays) return null;
        zone ??= Minsk;
        return (At(from), At(to.AddDays(1)));
    }

    /// <summary>Текст ошибки для неполного/неверного пресета «Период»; null — можно строить.</summary>
    public static string? ValidateCustom(DateOnly? from, DateOnly? to)
    {
        // Uses the same limits as CustomRange but returns a message for the UI; null means
        // CustomRange will accept the dates.
        if (from is not { } f || to is not { } t) return "Выберите даты «С» и «По»";
        if (t < f) return "Дата «По» не может быть раньше даты «С»";
        return t.DayNumber - f.DayNumber + 1 > MaxCustomDays
            ? $"Период не может быть длиннее {MaxCustomDays} дней"
            : null;
    }

    /// <summary>Сегодня (Минск) — верхняя граница «по» в выборе дат.</summary>
    public static DateOnly Today(DateTimeOffset now, TimeZoneInfo? zone = null) =>
        DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(now, zone ?? Minsk).Date);

    /// <summary>Границы окна как календарные даты Минска: «по» эксклюзивно → включаем прошлый день.</summary>
    public static (DateOnly From, DateOnly To) Days((DateTimeOffset From, DateTimeOffset To) r, TimeZoneInfo? zone = null)
    {
        // The inverse of Range and CustomRange: a window ending at tomorrow's midnight gives today
        // as the last day.
        var z = zone ?? Minsk;
        return (DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(r.From, z).Date),
                DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(r.To, z).Date).AddDays(-1));
    }

    /// <summary>Число столбцов серверной раскладки: сутки — 24 часа, год — 12 месяцев, иначе календарные дни окна.</summary>
    public static int BucketCount(Period? p, (DateTimeOffset From, DateTimeOffset To) r, TimeZoneInfo? zone = null)
    {
        if (p is Period.Day) return 24;
        if (p is Period.Year) return 12;
        // Custom windows (null period), weeks and months get one column per local day between the
        // start and the exclusive end. Week gives 7, and Month on the first of the month gives 1.
        var z = zone ?? Minsk;
        var a = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(r.From, z).Date);
        var b = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(r.To, z).Date);
        return Math.Clamp(b.DayNumber - a.DayNumber, 1, MaxCustomDays);
    }

    /// <summary>Подписи столбцов, позиционно совпадают с серверной раскладкой отчёта.</summary>
    public static IReadOnlyList<string> BucketLabels(Period? p, (DateTimeOffset From, DateTimeOffset To) r, int? count = null, TimeZoneInfo? zone = null)
    {
        zone ??= Minsk;
        // An explicit count, such as the number of buckets the server returned, overrides the
        // computed one so that labels line up positionally with the data.
        var n = count ?? BucketCount(p, r, zone);
        var start = TimeZoneInfo.ConvertTime(r.From, zone).DateTime;
        var ru = CultureInfo.GetCultureInfo("ru-RU");
        // Day gives hourly labels from the local start, Year gives Russian abbreviated months with
        // dots removed, and everything else gives one dd.MM label per day.
        return Enumerable.Range(0, n).Select(i => p switch
        {
            Period.Day => start.AddHours(i).ToString("HH:mm", CultureInfo.InvariantCulture),
            Period.Year => start.AddMonths(i).ToString("MMM yy", ru).Replace(".", ""),
            _ => start.AddDays(i).ToString("dd.MM", CultureInfo.InvariantCulture),
        }).ToArray();
    }

    /// <summary>Относительные высоты столбцов 0…1 от максимума; нули остаются нулями.</summary>
    public static IReadOnlyList<double> BarHeights(IReadOnlyList<int> values)
    {
        // Negative values count as zero. If no value is positive, every height is 0. For example,
        // [2, 4, 0] becomes [0.5, 1, 0].
        var max = values.Count == 0 ? 0 : values.Max();
        return values.Select(v => max <= 0 ? 0 : Math.Max(0, v) / (double)max).ToArray();
    }

    /// <summary>Конверсия заявки в заказ: заказы/заявки; null при нуле заявок.</summary>
    public static int? Conversion(CoreReportSlice s) => s.Leads > 0
        ? Math.Clamp((int)Math.Round((double)s.OrdersCount * 100 / s.Leads, MidpointRounding.AwayFromZero), 0, 100)
        : null;

    /// <summary>Средняя оплата: фактически полученная выручка ÷ заказы с платежом.</summary>
    public static long? AveragePayment(CoreReportSlice s) =>
        s.ReceivedCents is { } r && s.PaidOrders is { } p && p > 0 ? r / p : null;

    /// <summary>Δ, %; null если предыдущее значение отсутствует/ноль — «—».</summary>
    public static int? Delta(long? current, long? previous)
    {
        // 150 against 100 gives 50, and 50 against 200 gives -75. A missing current value also
        // yields null.
        if (current is not { } c || previous is not { } p || p == 0) return null;
        return (int)Math.Round((c - p) * 100.0 / p, MidpointRounding.AwayFromZero);
    }

    public static string Money(long? cents) => cents is { } v ? CoreSalaryRules.Money(v) : "—";

    /// <summary>Разбор /reports/summary: current/previous-срезы, '—' для отсутствующих сумм.</summary>
    public static CoreReportSummary Parse(JsonElement body)
    {
        // The top-level object and both slices are required; anything else throws FormatException.
        // Financials are on only for a literal JSON true.
        if (body.ValueKind != JsonValueKind.Object
            || !body.TryGetProperty("current", out var cur)
            || !body.TryGetProperty("previous", out var prev))
            throw new FormatException("invalid_report");
        return new CoreReportSummary(
            body.TryGetProperty("financialsAvailable", out var fin) && fin.ValueKind == JsonValueKind.True,
            Slice(cur), Slice(prev));
    }

    // null — ключа нет или тип не скаляр; исключение тут только при заведомо ломаном ответе.
    private static decimal? Num(JsonElement o, string k) =>
        o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDecimal() : null;
    /// <summary>
    /// The server sends whole units with fractions; 12.345 becomes 1234.5 cents, which rounds away
    /// from zero to 1235.
    /// </summary>
    private static long? Cents(JsonElement o, string k) => Num(o, k) is { } v
        ? (long)Math.Round(v * 100m, MidpointRounding.AwayFromZero) : null;
    /// <summary>
    /// The cast truncates, so 2.9 becomes 2.
    /// </summary>
    private static int? Int(JsonElement o, string k) => Num(o, k) is { } v ? (int)v : null;
    /// <summary>
    /// The fallback is used when the key is missing or its value is not a JSON string.
    /// </summary>
    private static string Str(JsonElement o, string k, string fallback) =>
        o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : fallback;
    private static IEnumerable<JsonElement> Arr(JsonElement o, string k) =>
        o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Array ? v.EnumerateArray() : default;

    private static CoreReportSlice Slice(JsonElement j)
    {
        // ordersCount is the one required number. Counts default to 0, while money fields stay
        // null so that they display as a dash.
        if (j.ValueKind != JsonValueKind.Object || Int(j, "ordersCount") is not { } count) throw new FormatException("invalid_report");
        // Crew entries carry only an order count. Staff entries carry closed orders and completed
        // value. Bucket orders and requests come from the same array, so their positions match
        // each other and the labels from BucketLabels.
        return new CoreReportSlice(
            count, Int(j, "leads") ?? 0, Int(j, "completedOrders") ?? 0,
            Cents(j, "received"), Int(j, "paidOrders"), Cents(j, "quotedValue"),
            Cents(j, "completedOrderValue"), Cents(j, "cost"), Cents(j, "margin"), Int(j, "missingCosts"),
            Arr(j, "top").Select(t => new CoreReportTop(Str(t, "id", ""), Str(t, "name", ""),
                    Num(t, "qty") ?? 0, Cents(t, "quotedValue"), Cents(t, "margin"))).ToArray(),
            Arr(j, "crew").Select(t => new CoreReportPerson(Str(t, "id", ""), Str(t, "name", "Сотрудник"), Int(t, "ordersCount") ?? 0, null)).ToArray(),
            Arr(j, "staff").Select(t => new CoreReportPerson(Str(t, "id", ""), Str(t, "name", "Сотрудник"), Int(t, "closedOrders") ?? 0, Cents(t, "completedValue"))).ToArray(),
            Arr(j, "buckets").Select(b => Int(b, "orders") ?? 0).ToArray(),
            Arr(j, "buckets").Select(b => Int(b, "requests") ?? 0).ToArray());
    }
}
