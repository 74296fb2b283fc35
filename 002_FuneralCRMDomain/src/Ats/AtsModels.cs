/*
 * Maps call-routing choices between enum values, stored uppercase codes and Russian labels, checks
 * call-routing settings before they are saved, and turns those settings into a readable routing
 * chain. Validate reports only the first problem found, or null. Chain always returns four steps
 * in a fixed order: manual override, known caller, unknown caller, no-answer fallback. It uses
 * Describe to fill each step's detail with a phone or staff reference. RoutingStep carries one
 * displayed step, and CallRecord is an immutable call entry with routing outcome fields.
 */
using FuneralCRM.Domain.Security;

namespace FuneralCRM.Domain.Ats;

/// <summary>Правила маршрутизации звонков АТС.</summary>
public static class AtsRules
{
    /// <summary>
    /// The timeout is in seconds, and Validate accepts values from 10 to 120 inclusive.
    /// </summary>
    public const int DefaultNoAnswerTimeout = 25;
    public const int MinNoAnswerTimeout = 10;
    public const int MaxNoAnswerTimeout = 120;

    /// <summary>Открывать страницу может только администратор при включённых gateOpen.</summary>
    public static bool CanOpen(UserRole role, bool gateOpen)
        => role == UserRole.Admin && gateOpen;

    /// <summary>
    /// Input is trimmed and upper-cased, so " staff " yields Staff. Null, blank or unknown text,
    /// and "ADMIN" itself, all fall through to Admin.
    /// </summary>
    public static RouteTarget ParseTarget(string value) => (value ?? string.Empty).Trim().ToUpperInvariant() switch
    {
        "MANAGER" => RouteTarget.Manager,
        "STAFF"   => RouteTarget.Staff,
        "NUMBER"  => RouteTarget.Number,
        _         => RouteTarget.Admin
    };

    /// <summary>
    /// For the four named targets, ParseTarget(TargetValue(t)) returns t. Any unnamed enum value is
    /// written as "ADMIN".
    /// </summary>
    public static string TargetValue(RouteTarget target) => target switch
    {
        RouteTarget.Manager => "MANAGER",
        RouteTarget.Staff   => "STAFF",
        RouteTarget.Number  => "NUMBER",
        _                   => "ADMIN"
    };

    public static string TargetLabel(RouteTarget target) => target switch
    {
        RouteTarget.Manager => "Менеджер",
        RouteTarget.Staff   => "Выбранный сотрудник",
        RouteTarget.Number  => "Указанный номер",
        _                   => "Администратор"
    };

    /// <summary>
    /// Matching works as in ParseTarget: "blacklist" gives Blacklist, and unrecognised text or null
    /// falls back to Admin.
    /// </summary>
    public static FutureCallsMode ParseFutureMode(string value) => (value ?? string.Empty).Trim().ToUpperInvariant() switch
    {
        "MANAGER"     => FutureCallsMode.Manager,
        "RESPONSIBLE" => FutureCallsMode.Responsible,
        "MANUAL"      => FutureCallsMode.Manual,
        "BLACKLIST"   => FutureCallsMode.Blacklist,
        _             => FutureCallsMode.Admin
    };

    /// <summary>
    /// This is the inverse of ParseFutureMode for the five named modes, so a stored code reads back
    /// to the same mode.
    /// </summary>
    public static string FutureModeValue(FutureCallsMode mode) => mode switch
    {
        FutureCallsMode.Manager     => "MANAGER",
        FutureCallsMode.Responsible => "RESPONSIBLE",
        FutureCallsMode.Manual      => "MANUAL",
        FutureCallsMode.Blacklist   => "BLACKLIST",
        _                           => "ADMIN"
    };

    public static string FutureModeLabel(FutureCallsMode mode) => mode switch
    {
        FutureCallsMode.Manager     => "На менеджера",
        FutureCallsMode.Responsible => "На ответственного по последнему заказу",
        FutureCallsMode.Manual      => "По правилу в карточке клиента",
        FutureCallsMode.Blacklist   => "Блокировать номер",
        _                           => "На администратора"
    };

    /// <summary>Что маршрутизатор не примет на сохранении; null — настройки в порядке.</summary>
    public static string? Validate(AtsSettings settings)
    {
        // A null settings object throws instead of returning a message, so callers always get a
        // text result for real settings.
        ArgumentNullException.ThrowIfNull(settings);
        // The bounds are inclusive. For example, 9 and 121 are rejected, while 10 and 120 pass.
        if (settings.NoAnswerTimeout is < MinNoAnswerTimeout or > MaxNoAnswerTimeout)
        {
            return $"Таймаут дозвона — от {MinNoAnswerTimeout} до {MaxNoAnswerTimeout} секунд.";
        }
        if (string.IsNullOrWhiteSpace(settings.AdminPhone))
        {
            return "Укажите телефон администратора.";
        }
        // The checks run in order and the first failure returns. A phone or staff id is required
        // only when the chosen target needs it.
        if (settings.UnknownCallerRoute == RouteTarget.Number && string.IsNullOrWhiteSpace(settings.UnknownCallerPhone))
        {
            return "Для незнакомых номеров выбран «Указанный номер» — впишите его.";
        }
        if (settings.UnknownCallerRoute == RouteTarget.Staff && string.IsNullOrWhiteSpace(settings.UnknownCallerStaffId))
        {
            return "Для незнакомых номеров выбран сотрудник — укажите его.";
        }
        // The manual-override fields are checked only while the override is enabled. A disabled
        // override may keep an incomplete target without an error.
        if (settings.ManualOverrideEnabled && settings.ManualOverrideTarget == RouteTarget.Number && string.IsNullOrWhiteSpace(settings.ManualOverridePhone))
        {
            return "В ручном режиме выбран «Указанный номер» — впишите его.";
        }
        return settings.ManualOverrideEnabled && settings.ManualOverrideTarget == RouteTarget.Staff && string.IsNullOrWhiteSpace(settings.ManualOverrideStaffId)
            ? "В ручном режиме выбран сотрудник — укажите его."
            : null;
    }

    /// <summary>
    /// Цепочка маршрутизации на понятном языке — страница показывает её как есть.
    /// </summary>
    public static IReadOnlyList<RoutingStep> Chain(AtsSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var steps = new List<RoutingStep>();
        // When the override is on, its step is active and the next two steps become inactive,
        // because every call goes to the override target.
        if (settings.ManualOverrideEnabled)
        {
            steps.Add(new RoutingStep("Ручной режим", "Все звонки: " + TargetLabel(settings.ManualOverrideTarget), Describe(settings.ManualOverrideTarget, settings.ManualOverrideStaffId, settings.ManualOverridePhone, settings), true));
        }
        else
        {
            steps.Add(new RoutingStep("Ручной режим", "Выключен", null, false));
        }
        // This step only describes the lookup, and its Active flag is the negation of the override
        // flag.
        steps.Add(new RoutingStep("Активный заказ или заявка по номеру", "Ответственному сотруднику", "Ищется по телефону звонящего в заказах и заявках", !settings.ManualOverrideEnabled));
        steps.Add(new RoutingStep("Незнакомый номер", TargetLabel(settings.UnknownCallerRoute), Describe(settings.UnknownCallerRoute, settings.UnknownCallerStaffId, settings.UnknownCallerPhone, settings), !settings.ManualOverrideEnabled));
        // The no-answer fallback is marked active in both modes. If the second admin phone is
        // blank, the detail shows a note instead.
        steps.Add(new RoutingStep("Если адресат не ответил", $"Администратор, затем второй администратор ({settings.NoAnswerTimeout} с)", string.IsNullOrWhiteSpace(settings.SecondAdminPhone) ? "Второй администратор не задан" : settings.SecondAdminPhone, true));
        return steps;
    }

    /// <summary>
    /// The Manager target falls back to AdminPhone only when ManagerPhone is null; an empty string
    /// is passed through unchanged. Staff with a blank id gives a null detail. The default arm
    /// catches enum values outside the four named ones.
    /// </summary>
    private static string? Describe(RouteTarget target, string? staffId, string? phone, AtsSettings settings) => target switch
    {
        RouteTarget.Admin   => settings.AdminPhone,
        RouteTarget.Manager => settings.ManagerPhone ?? settings.AdminPhone,
        RouteTarget.Number  => phone,
        RouteTarget.Staff   => string.IsNullOrWhiteSpace(staffId) ? null : "Сотрудник " + staffId,
        _                   => null
    };
}

/// <summary>Один шаг цепочки маршрутизации — то, что страница показывает человеку.</summary>
public sealed record RoutingStep(string Title, string Target, string? Detail, bool Active);

/// <summary>
/// Запись звонка АТС. RawDirection и RawStatus — сырые значения направления и статуса
/// звонка (по умолчанию INCOMING и RINGING).
/// </summary>
public sealed record CallRecord(
    string DocId,
    string CallerPhone,
    DateTimeOffset CreatedAt,
    string RawDirection = "INCOMING",
    string RawStatus = "RINGING",
    int DurationSec = 0,
    string? ClientName = null,
    string? ClientId = null,
    string? OrderId = null,
    string? RecordingFile = null,
    string? TranscriptId = null,
    string? TranscriptPreview = null,
    int? QualityScore = null,
    string? QualityLabel = null,
    string? QualitySummary = null,
    IReadOnlyList<string>? QualityFlags = null,
    bool NeedsReview = false,
    // куда и по какому правилу пошёл звонок
    string? AnsweredBy = null,
    string? RoutedTo = null,
    string? RoutedToPhone = null,
    string? RoutedToName = null,
    string? RoutingReason = null);
