using System.Globalization;
using System.Text.Json;

namespace FuneralCRM.Infrastructure.Firestore;

/// <summary>
/// A single Firestore document as returned by the REST API. String values use stringValue; numbers use
/// integerValue/doubleValue; Firestore timestamps use ISO timestampValue. integerValue is serialised by the
/// server as a string, so this type exposes typed accessors that normalise the variants.
/// </summary>
public sealed record FirestoreDocument(string Id, JsonElement Fields)
{
    /// <summary>
    /// The bounds are DateTimeOffset's range in Unix milliseconds, 0001-01-01T00:00:00Z to
    /// 9999-12-31T23:59:59.999Z, so FromUnixTimeMilliseconds never throws here.
    /// </summary>
    private const long MinMilliseconds = -62_135_596_800_000L;
    private const long MaxMilliseconds = 253_402_300_799_999L;
    /// <summary>
    /// Kept just under long.MaxValue (about 9.22e18) so the cast in Long cannot overflow. Doubles
    /// near that limit are not exact anyway.
    /// </summary>
    private const double LongLimit = 9.2e18;
    /// <summary>True when the document carries the deleted flag.</summary>
    public bool IsDeleted => Boolean("deleted") == true;
    /// <summary>
    /// Returns the trimmed text only when the field is typed stringValue. Other typed values return
    /// null rather than being converted.
    /// </summary>
    public string? String(string name)
        => Field(name, "stringValue", out var value) ? Text(value) : null;

    /// <summary>
    /// Returns the first name whose value is neither missing nor empty, in argument order. Returns
    /// null if none qualifies or no names are given.
    /// </summary>
    public string? FirstString(params string[] names)
    {
        foreach (var name in names)
        {
            var value = String(name);
            if (!string.IsNullOrEmpty(value))
            {
                return value;
            }
        }
        return null;
    }

    /// <summary>
    /// Missing fields, non-array fields and arrays without "values" all yield an empty list.
    /// Non-string elements are skipped, so the result may be shorter than the stored array.
    /// </summary>
    public IReadOnlyList<string> Strings(string name)
    {
        if (!Field(name, "arrayValue", out var array) || !array.TryGetProperty("values", out var values))
        {
            return [];
        }
        var result = new List<string>();
        foreach (var value in values.EnumerateArray())
        {
            if (value.TryGetProperty("stringValue", out var text) && text.GetString() is { } item)
            {
                result.Add(item);
            }
        }
        return result;
    }

    public bool? Boolean(string name)
    {
        if (!Field(name, "booleanValue", out var value))
        {
            return null;
        }
        // A JSON boolean is used directly. Text such as "true" is parsed as a fallback, and
        // anything else gives null.
        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => bool.TryParse(Text(value), out var parsed) ? parsed : null
        };
    }

    public long? Long(string name)
    {
        if (Field(name, "integerValue", out var value) && ParseLong(Text(value) ?? string.Empty) is { } integer)
        {
            return integer;
        }
        // REST normally sends int64 as a decimal string. Numeric imports and old map values may arrive as doubles;
        // reject out-of-range data instead of fabricating an identifier.
        if (Field(name, "doubleValue", out value) && Number(value) is { } number && Math.Abs(number) < LongLimit)
        {
            // The cast truncates toward zero, so 12.9 becomes 12 and -12.9 becomes -12.
            return (long)number;
        }
        // Last fallback: a digits-only stringValue such as "42" is accepted as 42.
        return String(name) is { } text ? ParseLong(text) : null;
    }

    public double? Double(string name)
    {
        if (Field(name, "doubleValue", out var value) && Number(value) is { } number) return number;
        // The REST API sends integerValue as a string such as "5". Number parses it, so this
        // returns 5.0.
        if (Field(name, "integerValue", out value) && Number(value) is { } integer) return integer;
        return String(name) is { } text && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
            ? parsed : null;
    }

    public DateTimeOffset? Timestamp(string name)
    {
        // AssumeUniversal treats offset-less text as UTC. Timestamps that carry an offset keep it.
        if (Field(name, "timestampValue", out var value)
            && DateTimeOffset.TryParse(Text(value), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var timestamp))
        {
            return timestamp;
        }
        // Some generated/imported documents store epoch milliseconds rather than a timestamp value. The min/max
        // guard makes outside values unknown instead of letting DateTimeOffset.FromUnixTimeMilliseconds throw.
        return Long(name) is { } millis && millis is >= MinMilliseconds and <= MaxMilliseconds
            ? DateTimeOffset.FromUnixTimeMilliseconds(millis)
            : null;
    }

    /// <summary>
    /// Takes the last path segment of the resource name, so ".../order_requests/17" gives "17". A
    /// missing name gives an empty Id.
    /// </summary>
    public static string IdOf(JsonElement document)
        => !document.TryGetProperty("name", out var name)
            ? string.Empty
            : (name.GetString() ?? string.Empty).Split('/').Last();

    /// <summary>
    /// Documents without "fields" are dropped. Clone lets the element outlive the JsonDocument that
    /// the caller disposes after each page.
    /// </summary>
    public static FirestoreDocument? From(JsonElement document)
        => !document.TryGetProperty("fields", out var fields)
            ? null
            : new FirestoreDocument(IdOf(document), fields.Clone());

    public static long? ParseLong(string value)
        => long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : null;

    private static string? Text(JsonElement value)
        => value.ValueKind switch
        {
            JsonValueKind.String => value.GetString()?.Trim(),
            JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => value.GetRawText(),
            _ => null
        };

    /// <summary>
    /// JSON numbers use TryGetDouble. Strings must parse with invariant culture and be finite, so
    /// "NaN" and "Infinity" yield null.
    /// </summary>
    private static double? Number(JsonElement value)
        => value.ValueKind == JsonValueKind.Number
            ? value.TryGetDouble(out var number) ? number : null
            : double.TryParse(Text(value), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) && double.IsFinite(parsed)
                ? parsed
                : null;

    /// <summary>
    /// Every accessor goes through this check. A field missing or holding the wrong value kind
    /// returns false and never throws.
    /// </summary>
    private bool Field(string name, string kind, out JsonElement value)
    {
        value = default;
        return Fields.ValueKind == JsonValueKind.Object
            && Fields.TryGetProperty(name, out var field)
            && field.ValueKind == JsonValueKind.Object
            && field.TryGetProperty(kind, out value);
    }
}
