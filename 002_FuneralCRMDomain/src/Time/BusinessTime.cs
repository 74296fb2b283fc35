namespace FuneralCRM.Domain.Time;

/// <summary>
/// Единый часовой пояс приложения. Все даты и времена CRM пользователь вводит и
/// видит по местному времени Минска; внутреннее хранение ведётся в UTC.
/// </summary>
public static class BusinessTime
{
    /// <summary>IANA timezone id; работает и в Alpine (tzdata), и под Windows через fallback.</summary>
    public const string TimeZoneId = "Europe/Minsk";

    /// <summary>
    /// Запасной UTC+3 для runtime без tzdata. Фактический DST Минска сохраняется, когда
    /// runtime умеет читать системную базу.
    /// </summary>
    private static readonly TimeSpan FallbackOffset = TimeSpan.FromHours(3);

    /// <summary>Системная база может отсутствовать у минимального .NET runtime; тогда включается fallback-смещение.</summary>
    private static readonly TimeZoneInfo? Zone = Resolve();

    /// <summary>Переводит произвольный момент в местное время Минска с учётом действующего смещения.</summary>
    public static DateTimeOffset ToBusiness(this DateTimeOffset value) =>
        Zone is not null
            ? TimeZoneInfo.ConvertTime(value, Zone)
            : value.ToOffset(FallbackOffset);

    /// <summary>Текущее время Минска.</summary>
    public static DateTimeOffset Now => ToBusiness(DateTimeOffset.UtcNow);

    /// <summary>
    /// Переводит местное [datetime-local] в момент. Смещение определяется правилами зоны
    /// на эту дату.
    /// </summary>
    public static DateTimeOffset FromBusiness(this DateTime wallClock) =>
        new(DateTime.SpecifyKind(wallClock, DateTimeKind.Unspecified), OffsetAt(wallClock));

    /// <summary>Календарная дата в Минске.</summary>
    public static DateTime BusinessDate(DateTimeOffset value) => ToBusiness(value).Date;

    /// <summary>Смещение Минска для местного времени; без системной зоны — запасное.</summary>
    private static TimeSpan OffsetAt(DateTime wallClock)
    {
        // Without a resolved zone every wall-clock time maps to the fixed +3 offset, so DST rules
        // for that date are not applied.
        if (Zone is null)
            return FallbackOffset;

        // The kind is forced to Unspecified so GetUtcOffset reads the value as Minsk wall-clock
        // time rather than as UTC or machine-local time.
        DateTime local = DateTime.SpecifyKind(wallClock, DateTimeKind.Unspecified);
        return Zone.GetUtcOffset(local);
    }

    /// <summary>Разрешает системную зону; null оставляет фиксированный запасной offset.</summary>
    private static TimeZoneInfo? Resolve()
    {
        // Runs once, from the static initializer; a failure here leaves Zone null for the life of
        // the process and never retries.
        try
        {
            return TimeZoneInfo.FindSystemTimeZoneById(TimeZoneId);
        }
        catch (TimeZoneNotFoundException)
        {
            // В Alpine в контейнере нет системной базы зон: работает fallback на
            // те же +3.
            return null;
        }
        catch (InvalidTimeZoneException)
        {
            // A corrupt zone entry is handled like a missing one, so conversion keeps working on
            // the fixed offset.
            return null;
        }
    }
}
