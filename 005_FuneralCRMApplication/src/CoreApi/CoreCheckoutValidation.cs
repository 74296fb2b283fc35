/*
 * Produces user-facing error texts for checkout fields. FieldError tests an instant field by
 * running Prepare on it alone. CrematoriumWindowError checks that a cremation's end time is not
 * before its start. BlockingErrors gathers both into one message per key.
 */
namespace FuneralCRM.Application.CoreApi;

public static class CoreCheckoutValidation
{
    public const string DateTimeFormatError = "Формат: ДД.ММ.ГГГГ ЧЧ:ММ";
    public const string DateOnlyError = "Проверьте дату (ДД.ММ.ГГГГ)";
    public const string CrematoriumOrderError =
        "Время «до» не может быть раньше времени «с»";
    public const string GuideTitle = "Покажет место на кладбище";
    public const string GuideCaption =
        "Если оба поля пустые — автоматически подставятся ФИО и телефон заказчика.";

    public static bool DateOnly(CoreCheckoutKey key) => key is
        CoreCheckoutKey.DeceasedBirth or CoreCheckoutKey.DeceasedDeath;

    public static string? FieldError(CoreCheckoutKey key, CoreCheckoutRawValue raw,
        string timezone = "Europe/Minsk")
    {
        // Only instant-kind fields holding non-blank text are checked, and everything else yields
        // no error.
        if (CoreCheckoutSchema.Kind(key) != CoreCheckoutKind.Instant || raw is null ||
            raw.Presence != CoreCheckoutPresence.Value || string.IsNullOrWhiteSpace(raw.Text)) return null;
        try
        {
            // Prepare on a one-field form serves as the parser. Any CoreApiException becomes the
            // date-only message for birth and death, and the date-time message otherwise.
            var form = new CoreCheckoutRawForm(new() { [key] = raw });
            form.Prepare(true, timezone);
            return null;
        }
        catch (CoreApiException) { return DateOnly(key) ? DateOnlyError : DateTimeFormatError; }
    }

    public static string? CrematoriumWindowError(CoreCheckoutRawForm form,
        string timezone = "Europe/Minsk")
    {
        string? Present(CoreCheckoutKey key) =>
            form.Fields.GetValueOrDefault(key) is { Presence: CoreCheckoutPresence.Value } v &&
            !string.IsNullOrWhiteSpace(v.Text) ? v.Text : null;
        // The window applies only to CREMATION orders where HallNeeded is not "true".
        if (Present(CoreCheckoutKey.OrderType) != "CREMATION" ||
            Present(CoreCheckoutKey.HallNeeded) == "true") return null;
        string Normalize(CoreCheckoutKey key)
        {
            var raw = form.Fields[key];
            // If the text still equals the local date rendered from the imported instant, the
            // original instant is used unchanged. Otherwise the edited text is parsed as a local
            // instant.
            return raw.ImportedInstant is { } original &&
                raw.Text == CoreCheckoutSchema.LocalDate(original, key, timezone)
                    ? original
                    : CoreCheckoutSchema.LocalInstant(raw.Text, key, timezone);
        }
        var start = Present(CoreCheckoutKey.CrematoriumTime);
        var end = Present(CoreCheckoutKey.CrematoriumTimeEnd);
        // A blank start or end means there is no window to compare.
        if (start is null || end is null) return null;
        var endError = FieldError(CoreCheckoutKey.CrematoriumTimeEnd,
            form.Fields[CoreCheckoutKey.CrematoriumTimeEnd], timezone);
        // A malformed end returns its format message here. A malformed start yields no window
        // error, and BlockingErrors reports it under the start key.
        if (endError is not null) return endError;
        if (FieldError(
            CoreCheckoutKey.CrematoriumTime,
            form.Fields[CoreCheckoutKey.CrematoriumTime], timezone) is not null)
            return null;
        // Ticks are compared strictly, so an end equal to the start passes.
        return CoreCheckoutSchema.InstantTicks(Normalize(
            CoreCheckoutKey.CrematoriumTimeEnd)) <
            CoreCheckoutSchema.InstantTicks(Normalize(CoreCheckoutKey.CrematoriumTime))
                ? CrematoriumOrderError : null;
    }

    public static IReadOnlyDictionary<CoreCheckoutKey, string> BlockingErrors(
        CoreCheckoutRawForm form, string timezone = "Europe/Minsk")
    {
        var errors = new Dictionary<CoreCheckoutKey, string>();
        foreach (var (key, raw) in form.Fields)
            if (FieldError(key, raw, timezone) is { } error) errors[key] = error;
        // The window error is stored under the end key, but only when that key has no format error
        // already.
        if (!errors.ContainsKey(CoreCheckoutKey.CrematoriumTimeEnd) &&
            CrematoriumWindowError(form, timezone) is { } window)
            errors[CoreCheckoutKey.CrematoriumTimeEnd] = window;
        return errors;
    }
}
