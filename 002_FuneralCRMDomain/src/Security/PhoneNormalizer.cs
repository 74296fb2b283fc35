using System;
using System.Linq;

namespace FuneralCRM.Domain.Security;

/// <summary>
/// Telephone normalization rules: one rule for converting Belarusian phone numbers to E.164,
/// building comparison keys and display masks.
/// </summary>
public static class PhoneNormalizer
{
    /// <summary>
    /// Belarus country code; Mask relies on it to decide the display prefix.
    /// </summary>
    private const string CountryCode = "375";

    /// <summary>Only ASCII digits. <see cref="char.IsDigit"/> would also accept Unicode decimal digits,
    /// which are not a phone number.</summary>
    public static string Digits(string? input) =>
        string.IsNullOrEmpty(input) ? string.Empty : new string(input.Where(char.IsAsciiDigit).ToArray());

    /// <summary>
    /// Normalizes a phone to E.164 `+375XXXXXXXXX`. Accepts the code with or without `+`, `00` prefix,
    /// a leading local «8» before the operator code, and bare 9 local digits; separators are ignored.
    /// Returns null on unrecognized input.
    /// </summary>
    public static string? NormalizeBY(string? input)
    {
        // Null and whitespace both return null before digit extraction.
        var trimmed = input?.Trim() ?? string.Empty;
        if (trimmed.Length == 0) return null;
        var digits = Digits(trimmed);
        if (digits.Length == 0) return null;

        // `+` marks E.164 intent: foreign full numbers are not squeezed into Belarusian +375.
        if (trimmed.StartsWith('+'))
            return digits.Length == 12 && digits.StartsWith(CountryCode, StringComparison.Ordinal)
                ? "+" + digits
                : null;

        // "00" is the international prefix (`00` = `+`).
        if (digits.StartsWith("00", StringComparison.Ordinal)) digits = digits[2..];

        // Reached after stripping "00": "00375291234567" becomes "375291234567", which becomes
        // "+375291234567".
        if (digits.Length == 12 && digits.StartsWith(CountryCode, StringComparison.Ordinal))
            return "+" + digits;

        // Belarusian number with local leading "8": "80" + 9 digits.
        if (digits.Length == 11 && digits.StartsWith("80", StringComparison.Ordinal))
            return "+375" + digits[2..];

        // Local 9 digits — the code is added.
        if (digits.Length == 9) return "+375" + digits;

        // Russian "8"/"7" prefixes are not accepted here, unlike PhoneNumber.Normalize.
        return null;
    }

    /// <summary>Numeric variant: the absolute value is normalized as a string.</summary>
    public static string? NormalizeBY(long input) =>
        NormalizeBY(Math.Abs(input).ToString(System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>Last 9 digits for comparison; null if there are fewer than 9.</summary>
    public static string? Last9(string? phone)
    {
        var digits = Digits(phone);
        // Example: "+375 29 123-45-67" gives "291234567", so numbers differing only in prefix
        // compare equal.
        return digits.Length < 9 ? null : digits[^9..];
    }

    /// <summary>
    /// Key — E.164 digits without `+`. Belarusian numbers go through <see cref="NormalizeBY(string)"/>;
    /// other numbers are used as digits if they have 10 to 15 of them, otherwise null.
    /// </summary>
    public static string? PhoneKey(string? phone)
    {
        var normalized = NormalizeBY(phone);
        // Drops the leading '+': "+375291234567" gives "375291234567".
        if (normalized is not null) return normalized[1..];
        var digits = Digits(phone);
        // A number with 9 digits and a '+' is rejected by NormalizeBY and falls through here as
        // too short, so it yields null.
        return digits.Length is >= 10 and <= 15 ? digits : null;
    }

    /// <summary>
    /// Normalize a raw user phone entry to E.164.
    /// Reuses <see cref="NormalizeBY(string)"/> (BY rules) and falls back to <see cref="PhoneKey"/> for
    /// foreign numbers (10..15 digits → `+` + digits). Returns <c>null</c> otherwise.
    /// </summary>
    public static string? ToE164(string? raw)
    {
        // Foreign numbers come back as '+' plus 10–15 digits, without validating the country code.
        var normalized = NormalizeBY(raw);
        if (normalized is not null) return normalized;
        var key = PhoneKey(raw);
        return key is null ? null : "+" + key;
    }

    /// <summary>
    /// Display mask: country code, operator code, then only the last two digits: `+375 29 ***-**-67`.
    /// Fewer than 7 digits — `***`.
    /// </summary>
    public static string Mask(string? e164)
    {
        // Null or empty input gives an empty string, not "***", so callers can tell "no phone"
        // from "hidden phone".
        if (string.IsNullOrEmpty(e164)) return string.Empty;
        var digits = Digits(e164);
        if (digits.Length < 7) return "***";
        // For non-375 numbers the code is every digit before the last nine; with exactly 9 digits
        // this leaves a bare "+".
        var code = digits.StartsWith(CountryCode, StringComparison.Ordinal) ? "+375" : "+" + Slice(digits, 0, Math.Max(0, digits.Length - 9));
        // Example: "+375291234567" gives "+375 29 ***-**-67".
        return $"{code} {Slice(digits, Math.Max(0, digits.Length - 9), Math.Max(0, digits.Length - 7))} ***-**-{digits[^2..]}";
    }

    /// <summary>
    /// Any '*' counts as masked; input that is already masked should not be saved back as a real
    /// number.
    /// </summary>
    public static bool IsMask(string? value) => value?.Contains('*') == true;

    /// <summary>
    /// Python-style slice: negative bounds count from the end and out-of-range bounds are clamped,
    /// so it never throws.
    /// </summary>
    private static string Slice(string value, int start, int end)
    {
        var n = value.Length;
        if (start < 0) start = Math.Max(0, n + start);
        if (end < 0) end = Math.Max(0, n + end);
        start = Math.Min(start, n);
        end = Math.Min(end, n);
        return end > start ? value[start..end] : string.Empty;
    }
}
