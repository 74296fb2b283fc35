using System.Text.Json;

namespace FuneralCRM.Application.CoreApi;

/// <summary>
/// Checkout readback of an order. The protected checkout identifiers parse to
/// <see cref="CoreCheckoutFields"/>; when access is not allowed the protected
/// keys are reported as redacted and only valid masked phones are passed on.
/// </summary>
public sealed record CoreOrderCheckoutReadback(
    CoreCheckoutFields Fields,
    IReadOnlySet<CoreCheckoutKey> Redacted,
    string? ClientPhoneMasked,
    string? GuidePhoneMasked)
{
    /// <summary>Record content with protected fields removed unless allowed.</summary>
    public static JsonElement SafeRecord(JsonElement row, bool allowed)
    {
        // When access is allowed the whole row passes through unchanged, protected keys included.
        if (allowed)
        {
            return row.Clone();
        }

        // Values are cloned so the result does not depend on the source document.
        var kept = row.EnumerateObject()
            .Where(p => !Enum.GetValues<CoreCheckoutKey>().Any(
                k => CoreCheckoutSchema.Protected(k) && CoreCheckoutSchema.Wire(k) == p.Name))
            .ToDictionary(p => p.Name, p => p.Value.Clone());

        // Phone keys are added back after the filter only if they hold a string of at most 100
        // characters that is a valid mask; anything else stays out.
        foreach (var key in new[] { "clientPhone", "guidePhone" })
        {
            if (row.TryGetProperty(key, out var value)
                && value.ValueKind == JsonValueKind.String
                && value.GetString() is { } text
                && text.Length <= 100
                && CoreCheckoutSchema.ValidMaskedPhone(text))
            {
                kept[key] = value.Clone();
            }
        }

        // The result is a fresh element built from the kept properties, so property order follows
        // the dictionary, not the source row.
        return JsonSerializer.SerializeToElement(kept);
    }

    public static CoreOrderCheckoutReadback Read(JsonElement row, bool allowed)
        => new(
            CoreCheckoutFields.Read(row, allowed),
            allowed
                ? new HashSet<CoreCheckoutKey>()
                : Enum.GetValues<CoreCheckoutKey>().Where(CoreCheckoutSchema.Protected).ToHashSet(),
            Phone(row, allowed, "clientPhone"),
            Phone(row, allowed, "guidePhone"));

    /// <summary>Masked-only phone passthrough when access is not allowed.</summary>
    private static string? Phone(JsonElement row, bool allowed, string key)
    {
        // Allowed readers get no masked phone here; a missing or null phone also yields null
        // rather than an error.
        if (allowed || !row.TryGetProperty(key, out var value) || value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        if (value.ValueKind != JsonValueKind.String)
        {
            // A present phone that is not a string is treated as malformed order data and fails
            // the whole read, unlike SafeRecord, which silently drops it.
            throw new CoreApiException("invalid_order_fields");
        }

        // Too long or invalid masks are dropped.
        var text = value.GetString()!;
        // The 100-character cap is the same one SafeRecord applies, so both paths keep and drop
        // the same phones.
        return text.Length <= 100 && CoreCheckoutSchema.ValidMaskedPhone(text)
            ? text
            : null;
    }
}
