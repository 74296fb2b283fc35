/*
 * Holds a set of checkout fields keyed by enum, checks each value against the kind and limits that
 * CoreCheckoutSchema assigns to its key, and moves the set to and from JSON. Read builds the set
 * from a JSON row and validates it with masked phones allowed. Write validates again with masked
 * phones disallowed before emitting each field, so a set read with masked phones throws if written
 * back.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FuneralCRM.Application.CoreApi;

public sealed record CoreCheckoutFields(IReadOnlyDictionary<CoreCheckoutKey, CoreCheckoutValue> Fields)
{
    /// <summary>
    /// A key missing from the dictionary is never checked here, so absent fields pass and only
    /// present ones are tested.
    /// </summary>
    public void Validate(bool allowMaskedPhones = false)
    {
        foreach (var (key, value) in Fields)
        {
            // An undefined enum value, or a value whose Kind differs from the schema's kind for
            // the key, fails before any content check.
            if (!Enum.IsDefined(key) || value.Kind != CoreCheckoutSchema.Kind(key))
                throw new CoreApiException("invalid_checkout_field");
            // Explicit nulls are accepted for every kind, and the birth/death comparison below
            // also skips them.
            if (value.IsNull) continue;
            // GraveLat must lie in -90..90 and every other Number key in -180..180, so 95 is valid
            // for GraveLon but not GraveLat. Choice keys accept only the listed strings, and Text
            // falls back to a 4000-character cap.
            var valid = value.Kind switch
            {
                CoreCheckoutKind.Boolean => value.Flag is not null,
                CoreCheckoutKind.Number => value.Number is { } number && number >= (key == CoreCheckoutKey.GraveLat ? -90 : -180)
                    && number <= (key == CoreCheckoutKey.GraveLat ? 90 : 180),
                CoreCheckoutKind.Instant => value.Text is not null && CoreCheckoutSchema.ValidInstant(value.Text),
                CoreCheckoutKind.Phone => value.Text is not null && (CoreCheckoutSchema.ValidPhone(value.Text) ||
                                                                    allowMaskedPhones && CoreCheckoutSchema.ValidMaskedPhone(value.Text)),
                CoreCheckoutKind.Choice => (key, value.Text) is
                    (CoreCheckoutKey.OrderType, "FUNERAL" or "CREMATION") or
                    (CoreCheckoutKey.BenefitHandling, "EXECUTOR" or "SELF") or
                    (CoreCheckoutKey.GraveType, "NEW_PLACE" or "REBURIAL"),
                _ => value.Text is not null && value.Text.Length <= 4000
            };
            if (!valid) throw new CoreApiException("invalid_checkout_field:" + CoreCheckoutSchema.Wire(key));
        }
        // Both instants are floored to whole milliseconds before comparing, so a death equal to or
        // after birth passes and sub-millisecond differences are ignored.
        if (Fields.TryGetValue(CoreCheckoutKey.DeceasedBirth, out var birth) && !birth.IsNull &&
            Fields.TryGetValue(CoreCheckoutKey.DeceasedDeath, out var death) && !death.IsNull &&
            decimal.Floor(CoreCheckoutSchema.InstantTicks(birth.Text!) / TimeSpan.TicksPerMillisecond) >
            decimal.Floor(CoreCheckoutSchema.InstantTicks(death.Text!) / TimeSpan.TicksPerMillisecond))
            throw new CoreApiException("invalid_dates");
    }

    public void Write(Utf8JsonWriter writer)
    {
        // Validates with masked phones disallowed, so a set carrying masked phones from Read
        // throws here.
        Validate();
        foreach (var (key, value) in Fields)
        {
            var name = CoreCheckoutSchema.Wire(key);
            // Properties follow the dictionary's enumeration order, and a null value becomes a
            // JSON null rather than being omitted.
            if (value.IsNull) writer.WriteNull(name);
            else if (value.Kind == CoreCheckoutKind.Boolean) writer.WriteBoolean(name, value.Flag!.Value);
            else if (value.Kind == CoreCheckoutKind.Number) writer.WriteNumber(name, value.Number!.Value);
            else writer.WriteString(name, value.Text);
        }
    }

    public static CoreCheckoutFields Read(JsonElement row, bool allowProtected)
    {
        var values = new Dictionary<CoreCheckoutKey, CoreCheckoutValue>();
        // Walks every key rather than the row's properties, so unknown properties are ignored and
        // a missing property leaves the key absent, distinct from an explicit null.
        foreach (var key in Enum.GetValues<CoreCheckoutKey>())
        {
            // Protected keys are dropped without reading when allowProtected is false.
            if (!allowProtected && CoreCheckoutSchema.Protected(key)) continue;
            if (!row.TryGetProperty(CoreCheckoutSchema.Wire(key), out var element)) continue;
            var kind = CoreCheckoutSchema.Kind(key);
            // A JSON type that does not match the key's kind, such as a string for a Boolean key
            // or a number outside decimal range, throws invalid_order_fields instead of being
            // skipped.
            if (element.ValueKind == JsonValueKind.Null) values[key] = new(kind, true, null, null, null);
            else if (kind == CoreCheckoutKind.Boolean && element.ValueKind is JsonValueKind.True or JsonValueKind.False)
                values[key] = new(kind, false, null, null, element.GetBoolean());
            else if (kind == CoreCheckoutKind.Number && element.ValueKind == JsonValueKind.Number && element.TryGetDecimal(out var number))
                values[key] = new(kind, false, null, number, null);
            else if (kind is not (CoreCheckoutKind.Boolean or CoreCheckoutKind.Number) && element.ValueKind == JsonValueKind.String)
                values[key] = new(kind, false, element.GetString(), null, null);
            else throw new CoreApiException("invalid_order_fields");
        }
        var result = new CoreCheckoutFields(values);
        // Passing true lets phones in the masked form through on read.
        result.Validate(true);
        return result;
    }
}
