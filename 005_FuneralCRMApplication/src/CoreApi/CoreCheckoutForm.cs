/*
 * Drives the checkout form: it supplies field labels, decides which fields and sections show from
 * the current raw form values, and strips hidden or omitted pairs before sending. It also converts
 * date field text to and from calendar values, reads an order number back from a stored receipt
 * JSON, and maps an intent state to a submit phase with a growing retry delay. Visibility depends
 * on answers read from the same form: the order type, the hall flag and the priest flag. So
 * Visible, SectionVisible and Submittable must be evaluated against the form as it is now, and
 * changing one of those answers can hide or reveal other fields. Sections fixes the order in which
 * groups of fields are shown.
 */
using System.Globalization;
using System.Text.Json;

namespace FuneralCRM.Application.CoreApi;

/// <summary>Форма оформления заказа: подписи, видимость полей, даты, receipt и повторная проверка статуса.</summary>
public static class CoreCheckoutForm
{
    public const string Title = "Оформление заказа";
    public const string SubmitText = "Оформить заказ";
    public const string Submitting = "Оформляем заказ…";
    public const string Checking = "Проверяем статус…";
    public const string CheckAgain = "Проверить ещё раз";
    public const string ErrorsTitle = "Проверьте данные";
    public const string Rejected = "Заказ не принят. Проверьте данные и оформите ещё раз.";
    public const string DateHint = "ДД.ММ.ГГГГ";
    public const string DateTimeHint = "ДД.ММ.ГГГГ ЧЧ:ММ";
    public const int SilentRetries = 4;

    /// <summary>
    /// A field is drawn as a toggle exactly when the schema gives it the Boolean kind, so changing
    /// its kind in the schema changes the control without touching this class.
    /// </summary>
    public static bool IsToggle(CoreCheckoutKey key) => CoreCheckoutSchema.Kind(key) == CoreCheckoutKind.Boolean;
    /// <summary>
    /// Date pickers follow the schema's Instant kind; whether time is included is decided
    /// separately by CoreCheckoutValidation.DateOnly.
    /// </summary>
    public static bool IsDate(CoreCheckoutKey key) => CoreCheckoutSchema.Kind(key) == CoreCheckoutKind.Instant;

    /// <summary>
    /// Only these three free-text keys get a multi-line editor; every other text field stays
    /// single-line.
    /// </summary>
    public static bool IsMultiline(CoreCheckoutKey key) => key is CoreCheckoutKey.Comment or CoreCheckoutKey.RouteText or CoreCheckoutKey.Wishes;

    /// <summary>Подпись поля; для дат дописывается пример формата.</summary>
    public static string Label(CoreCheckoutKey key) => key switch
    {
        CoreCheckoutKey.GuideName => "ФИО",
        CoreCheckoutKey.GuidePhone => "Телефон",
        CoreCheckoutKey.CrematoriumTime => "С (ДД.ММ.ГГГГ ЧЧ:ММ)",
        CoreCheckoutKey.CrematoriumTimeEnd => "До (ДД.ММ.ГГГГ ЧЧ:ММ)",
        _ when IsDate(key) => CoreCheckoutPresentation.Label(key) + " (" + (CoreCheckoutValidation.DateOnly(key) ? DateHint : DateTimeHint) + ")",
        _ => CoreCheckoutPresentation.Label(key),
    };

    /// <summary>
    /// Returns the field text only when its presence is Value and the text is non-blank, so an
    /// absent key, an explicit null and a whitespace string all read as null. The text is not
    /// trimmed, so the exact comparisons below fail on padded values such as " true".
    /// </summary>
    private static string? Text(CoreCheckoutRawForm form, CoreCheckoutKey key) =>
        form.Fields.GetValueOrDefault(key) is { Presence: CoreCheckoutPresence.Value } value && value.Text is { } text && !string.IsNullOrWhiteSpace(text) ? text : null;

    /// <summary>
    /// Case-sensitive match on the Latin code used in Choices; any other order type, or none yet,
    /// counts as burial for visibility.
    /// </summary>
    public static bool IsCremation(CoreCheckoutRawForm form) => Text(form, CoreCheckoutKey.OrderType) == "CREMATION";

    /// <summary>
    /// True only for the exact text "true"; "false", blank or missing all give false, so a
    /// conditional field stays hidden until the flag is set.
    /// </summary>
    public static bool Flag(CoreCheckoutRawForm form, CoreCheckoutKey key) => Text(form, key) == "true";

    /// <summary>Поле нужно форме?</summary>
    public static bool Visible(CoreCheckoutKey key, CoreCheckoutRawForm form, bool canSeePhones)
    {
        // The phone-permission check runs before the order-type rules, so a protected key stays
        // hidden even where the rules below would show it.
        if (!canSeePhones && CoreCheckoutSchema.Protected(key))
        {
            return false;
        }
        // Both answers are read once per call from the same form, so the switch below sees a
        // consistent pair.
        var cremation = IsCremation(form);
        var hall = Flag(form, CoreCheckoutKey.HallNeeded);
        // Example: with OrderType "CREMATION" and HallNeeded "true", CrematoriumTime, HallName and
        // HallTime show, while CrematoriumTimeEnd and all grave, burial, coffin and guide fields
        // hide. Keys not listed here are always visible unless protected.
        return key switch
        {
            CoreCheckoutKey.Cemetery or CoreCheckoutKey.GravePlot or CoreCheckoutKey.GraveRow or CoreCheckoutKey.GravePlace
            or CoreCheckoutKey.GraveType or CoreCheckoutKey.GraveLat or CoreCheckoutKey.GraveLon or CoreCheckoutKey.BurialAt
            or CoreCheckoutKey.CoffinSizeText or CoreCheckoutKey.GuideName or CoreCheckoutKey.GuidePhone => !cremation,
            CoreCheckoutKey.CrematoriumTime => cremation,
            CoreCheckoutKey.CrematoriumTimeEnd => cremation && !hall,
            CoreCheckoutKey.HallName or CoreCheckoutKey.HallTime => hall,
            CoreCheckoutKey.PriestName => Flag(form, CoreCheckoutKey.PriestRequired),
            _ => true,
        };
    }

    /// <summary>Группа показывается, пока хотя бы одно её поле видно.</summary>
    public static bool SectionVisible(CoreCheckoutSection section, CoreCheckoutRawForm form, bool canSeePhones) =>
        section.Fields.Any(key => Visible(key, form, canSeePhones));

    /// <summary>То, что реально уходит: только видимые пары; скрытое условное поле не блокирует отправку.</summary>
    public static CoreCheckoutRawForm Submittable(CoreCheckoutRawForm form, bool canSeePhones) =>
        new(form.Fields.Where(p => Visible(p.Key, form, canSeePhones) && p.Value.Presence != CoreCheckoutPresence.Omitted).ToDictionary(p => p.Key, p => p.Value));

    /// <summary>Текст для date-поля из даты и времени; для даты времени отсутствующее время — 10:00 по умолчанию.</summary>
    public static string Format(CoreCheckoutKey key, DateTime date, TimeSpan? time)
    {
        // For date-only keys just the calendar date is written and any time argument is ignored.
        if (CoreCheckoutValidation.DateOnly(key))
        {
            // Invariant culture keeps the dots and digits fixed whatever the current UI culture
            // is.
            return date.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
        }
        // A missing time falls back to 10:00, so picking only a day still yields a complete
        // date-and-time value.
        var clock = time ?? new TimeSpan(10, 0, 0);
        // Seconds and smaller parts are dropped because the pattern holds only hours and minutes,
        // e.g. 14:30:45 is written as 14:30.
        return date.Date.Add(new TimeSpan(clock.Hours, clock.Minutes, 0)).ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
    }

    /// <summary>Текст date-поля обратно в дату и время (для календаря); для даты времени — только минуты.</summary>
    public static (DateTime Date, TimeSpan Time)? Parse(CoreCheckoutKey key, string? text)
    {
        // Uses the same two patterns as Format, so text produced there parses back to the same
        // date and minute.
        var pattern = CoreCheckoutValidation.DateOnly(key) ? "dd.MM.yyyy" : "dd.MM.yyyy HH:mm";
        // Text is trimmed first and null text simply fails, so blanks and text in the wrong shape
        // both give null rather than an exception.
        if (!DateTime.TryParseExact(text?.Trim(), pattern, CultureInfo.InvariantCulture, DateTimeStyles.None, out var value))
        {
            return null;
        }
        // For date-only keys the returned time is always midnight, since the pattern has no time
        // part.
        return (value.Date, value.TimeOfDay);
    }

    /// <summary>Короткий номер из сохранённого receipt (`number` или `order.number`); иначе null.</summary>
    public static string? NumberFromReceipt(string? receiptJson)
    {
        // Blank or missing receipts return null without attempting a parse.
        if (string.IsNullOrWhiteSpace(receiptJson))
        {
            return null;
        }
        try
        {
            // The document is disposed at the end of the try block, after the number string has
            // been taken out of it.
            using var document = JsonDocument.Parse(receiptJson);
            // Arrays, strings and other non-object roots carry no number, so they give null.
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return null;
            }
            // A top-level string "number" wins: whatever CoreOrderNumber.Valid returns for it is
            // returned as is, and "order.number" is then not consulted.
            if (document.RootElement.TryGetProperty("number", out var direct) && direct.ValueKind == JsonValueKind.String)
            {
                return CoreOrderNumber.Valid(direct.GetString());
            }
            // Fallback for receipts that nest the order; both levels must have the expected kinds,
            // otherwise the result is null.
            if (document.RootElement.TryGetProperty("order", out var nested) && nested.ValueKind == JsonValueKind.Object
                && nested.TryGetProperty("number", out var number) && number.ValueKind == JsonValueKind.String)
            {
                return CoreOrderNumber.Valid(number.GetString());
            }
            return null;
        }
        catch (JsonException)
        {
            // Only malformed JSON is caught here and reported as no number; other exceptions pass
            // through.
            return null;
        }
    }

    /// <summary>Текст зелёного баннера об оформленном заказе.</summary>
    public static string SuccessText(string? label) => string.IsNullOrWhiteSpace(label) ? "Заказ оформлен" : "Заказ оформлен " + label.Trim();

    /// <summary>
    /// Confirmed ends polling as Done, Rejected or Cancelled end it as Failed, and every other
    /// state keeps the form in Checking so the caller keeps asking after RetryDelay.
    /// </summary>
    public static CoreCheckoutSubmitPhase Phase(CoreIntentState state) => state switch
    {
        CoreIntentState.Confirmed => CoreCheckoutSubmitPhase.Done,
        CoreIntentState.Rejected or CoreIntentState.Cancelled => CoreCheckoutSubmitPhase.Failed,
        _ => CoreCheckoutSubmitPhase.Checking,
    };

    /// <summary>Пауза перед проверкой статуса: 2, 4, 8, далее 15 секунд.</summary>
    public static TimeSpan RetryDelay(int attempt) => TimeSpan.FromSeconds(attempt switch { <= 0 => 2, 1 => 4, 2 => 8, _ => 15 });

    /// <summary>Разделы формы оформления в порядке показа.</summary>
    public static IReadOnlyList<CoreCheckoutSection> Sections { get; } = new[]
    {
        new CoreCheckoutSection("client", "Заказчик", new[] { CoreCheckoutKey.ClientName, CoreCheckoutKey.ClientPhone, CoreCheckoutKey.Address, CoreCheckoutKey.Apartment, CoreCheckoutKey.ClientPassportSeries, CoreCheckoutKey.ClientPassportNumber, CoreCheckoutKey.ClientPassportIssuedBy, CoreCheckoutKey.Comment }, null),
        new CoreCheckoutSection("deceased", "Покойный", new[] { CoreCheckoutKey.DeceasedName, CoreCheckoutKey.DeceasedBirth, CoreCheckoutKey.DeceasedDeath }, null),
        new CoreCheckoutSection("type", "Тип заказа", new[] { CoreCheckoutKey.OrderType, CoreCheckoutKey.BenefitHandling, CoreCheckoutKey.AgentVisit }, null),
        new CoreCheckoutSection("burial", "Погребение / кладбище", new[] { CoreCheckoutKey.Cemetery, CoreCheckoutKey.GravePlot, CoreCheckoutKey.GraveRow, CoreCheckoutKey.GravePlace, CoreCheckoutKey.GraveType, CoreCheckoutKey.GraveLat, CoreCheckoutKey.GraveLon, CoreCheckoutKey.BurialAt }, null),
        new CoreCheckoutSection("farewell", "Прощание", new[] { CoreCheckoutKey.FarewellAt, CoreCheckoutKey.FarewellAddress, CoreCheckoutKey.Morgue, CoreCheckoutKey.PickupAddress, CoreCheckoutKey.RouteText }, null),
        new CoreCheckoutSection("hall", "Траурный зал", new[] { CoreCheckoutKey.HallNeeded, CoreCheckoutKey.HallName, CoreCheckoutKey.HallTime }, null),
        new CoreCheckoutSection("crematorium", "Крематорий", new[] { CoreCheckoutKey.CrematoriumTime, CoreCheckoutKey.CrematoriumTimeEnd }, null),
        new CoreCheckoutSection("notes", "Примечания", new[] { CoreCheckoutKey.PriestRequired, CoreCheckoutKey.PriestName, CoreCheckoutKey.Wishes, CoreCheckoutKey.CoffinSizeText }, null),
        new CoreCheckoutSection("guide", "Покажет место на кладбище", new[] { CoreCheckoutKey.GuideName, CoreCheckoutKey.GuidePhone }, "Если оба поля пустые — автоматически подставятся ФИО и телефон заказчика."),
    };
}
