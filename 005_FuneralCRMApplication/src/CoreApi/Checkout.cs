/*
 * Searches directory snapshots of clients and deceased people for checkout prefill, and turns a
 * raw checkout form into typed field values. Search filters and sorts the directory options, and
 * Plan builds a fill plan that drops the client phone unless the user is allowed to see it and the
 * field is shown. CoreCheckoutRawForm keeps raw text for each key along with whether it was given.
 * Prepare checks storage limits, skips omitted keys and protected keys the user may not see,
 * converts each value by its kind, and then validates the whole set.
 */
using System.Globalization;
using System.Text.Json;

namespace FuneralCRM.Application.CoreApi;

public static class CoreCheckoutDirectoryPick
{
    /// <summary>
    /// A null role or null permissions count as empty, so the schema check never receives null.
    /// </summary>
    public static bool PhoneAllowed(string role, IEnumerable<string> permissions) =>
        CoreCheckoutSchema.CanSeeProtected(role ?? "", permissions ?? Array.Empty<string>());

    public static IReadOnlyList<CoreCheckoutDirectoryOption> Search(
        CoreDirectoriesSnapshot snapshot, string family, string query, int limit = 100)
    {
        var q = CoreOrdersList.Normalize(query);
        // Any family other than "clients" or "deceased" throws invalid_directory_family.
        IEnumerable<CoreCheckoutDirectoryOption> rows = family switch {
            "clients" => snapshot.Clients.Select(c =>
                new CoreCheckoutDirectoryOption(c.Record.ServerId, c.FullName, c.Address)),
            "deceased" => snapshot.Deceased.Select(d =>
                new CoreCheckoutDirectoryOption(d.Record.ServerId, d.FullName,
                    Years(d))),
            _ => throw new CoreApiException("invalid_directory_family")
        };
        // An empty normalized query keeps every row. Otherwise the query must appear, by ordinal
        // match, in the normalized "Title Subtitle" text. The rows are then sorted by title and
        // cut to the first limit rows.
        return rows
            .Where(r => q.Length == 0 || CoreOrdersList.Normalize(r.Title + " " + r.Subtitle).Contains(q, StringComparison.Ordinal))
            .OrderBy(r => r.Title, StringComparer.CurrentCultureIgnoreCase).Take(limit).ToList();
    }

    public static CoreCheckoutFillPlan Plan(CoreDataScope scope, CoreDirectoriesSnapshot snapshot,
        string family, string id, bool phoneAllowed, bool phoneFieldVisible, string timezone)
    {
        var plan = CoreCheckoutFillPlan.From(scope, snapshot, family, id,
            phoneAllowed && phoneFieldVisible, timezone);
        // The phone is removed again after From, so the returned plan has no phone value when
        // either flag is false.
        if (!(phoneAllowed && phoneFieldVisible)) plan.Values.Remove(CoreCheckoutKey.ClientPhone);
        return plan;
    }

    static string? Years(CoreDirectoryDeceased d)
    {
        var birth = d.BirthDate is { } b ? b.Year.ToString(CultureInfo.InvariantCulture) : null;
        var death = d.DeathDate is { } e ? e.Year.ToString(CultureInfo.InvariantCulture) : null;
        // A birth year of 1931 with no death date gives "1931 – ?", and with both dates missing
        // the result is null.
        return birth is null && death is null ? null : (birth ?? "?") + " – " + (death ?? "?");
    }
}

/// Adapter-readable checkout text. Omission means absent; null deliberately clears;
/// ImportedInstant preserves an unedited historical UTC value.
public sealed record CoreCheckoutRawValue(
    CoreCheckoutPresence Presence, string? Text = null, string? ImportedInstant = null)
{
    public static CoreCheckoutRawValue Value(string? text) => new(CoreCheckoutPresence.Value, text);
    public static CoreCheckoutRawValue Null => new(CoreCheckoutPresence.Null);
}

/// The portable checkout seam. It uses ImportedInstant only when the adapter-provided
/// local text is unchanged; edited timestamps are converted from the org timezone.
public sealed record CoreCheckoutRawForm(Dictionary<CoreCheckoutKey, CoreCheckoutRawValue> Fields)
{
    /// <summary>
    /// When allowed is false, protected keys are left out of the new dictionary.
    /// </summary>
    public CoreCheckoutRawForm Project(bool allowed) => new(Fields
        .Where(p => allowed || !CoreCheckoutSchema.Protected(p.Key))
        .ToDictionary(p => p.Key, p => p.Value));

    public void ValidateStorage()
    {
        // The whole draft is rejected if there are more than 38 fields, any undefined key or
        // presence, text over 64,000 characters, or an imported instant over 100 characters.
        if (Fields.Count > 38 || Fields.Any(p => !Enum.IsDefined(p.Key)
            || !Enum.IsDefined(p.Value.Presence)
            || p.Value.Text?.Length > 64_000
            || p.Value.ImportedInstant?.Length > 100))
            throw new CoreApiException("invalid_draft");
    }

    public CoreCheckoutFields Prepare(bool allowed, string timezone = "Europe/Minsk")
    {
        ValidateStorage();
        var converted = new Dictionary<CoreCheckoutKey, CoreCheckoutValue>();
        foreach (var (key, raw) in Fields)
        {
            // A protected key the user may not see is skipped without error rather than rejected.
            if (raw.Presence == CoreCheckoutPresence.Omitted || !allowed && CoreCheckoutSchema.Protected(key)) continue;
            // Null presence produces a value marked IsNull, which clears the field.
            if (raw.Presence == CoreCheckoutPresence.Null) { converted[key] = new(CoreCheckoutSchema.Kind(key), true); continue; }
            if (raw.Text is null) throw new CoreApiException("invalid_checkout_field:" + CoreCheckoutSchema.Wire(key));
            var text = raw.Text;
            var kind = CoreCheckoutSchema.Kind(key);
            // For an instant, the imported UTC value is kept only when the text still equals its
            // local rendering. A number may have up to 320 characters, and a comma counts as the
            // decimal point, so "1,5" becomes 1.5. A boolean must be exactly "true" or "false".
            converted[key] = kind == CoreCheckoutKind.Instant
                ? new(kind, Text: raw.ImportedInstant is { } imported
                    && text == CoreCheckoutSchema.LocalDate(imported, key, timezone)
                        ? imported
                        : CoreCheckoutSchema.LocalInstant(text, key, timezone))
                : kind == CoreCheckoutKind.Number
                    ? text.Length <= 320 && decimal.TryParse(text.Replace(',', '.'),
                        NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                        CultureInfo.InvariantCulture, out var n)
                            ? new(kind, Number: n)
                            : throw new CoreApiException("invalid_checkout_field:" + CoreCheckoutSchema.Wire(key))
                    : kind == CoreCheckoutKind.Boolean
                        ? text is "true" or "false"
                            ? new(kind, Flag: text == "true")
                            : throw new CoreApiException("invalid_checkout_field:" + CoreCheckoutSchema.Wire(key))
                        : new(kind, Text: text);
        }
        var fields = new CoreCheckoutFields(converted);
        // Validation runs only after every field has been converted, so it checks the full typed
        // set.
        fields.Validate();
        return fields;
    }
}

public sealed record CoreCheckoutValue(
    CoreCheckoutKind Kind, bool IsNull = false, string? Text = null,
    decimal? Number = null, bool? Flag = null);
public sealed record CoreCheckoutDirectoryOption(string Id, string Title, string Subtitle);
