/*
 * Turns raw phone strings into a "+"-prefixed digit form and removes repeats. Normalize keeps only
 * ASCII digits and picks a country prefix from the length and leading digits. Distinct runs
 * Normalize on each variant and keeps first occurrences in input order. IsValid checks the length
 * of a string that Normalize has already produced.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FuneralCRM.Domain.Security;

/// <summary>
/// Parser телефонных номеров из 1С: приводит каждый номер к виду с «+» и убирает повторы.
/// </summary>
public static class PhoneNumber
{
    public static string Normalize(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
        var source = raw.Trim();
        var hadPlus = source.StartsWith('+');
        var digits = new string([.. source.Where(char.IsAsciiDigit)]);
        if (digits.Length == 0) return string.Empty;

        // An explicit "+" keeps the digits unchanged, with no country check: "+44 20 7946" becomes
        // "+44207946".
        if (hadPlus)
            return "+" + digits;

        if (digits.Length == 12 && digits.StartsWith("375", StringComparison.Ordinal))
            return "+" + digits;

        // Example: "8 029 123-45-67" gives digits 80291234567, then "+375291234567". This check
        // must come before the next one, which would otherwise turn it into "+7…".
        if (digits.Length == 11 && digits.StartsWith("80", StringComparison.Ordinal))
            return "+375" + digits[2..];

        // Example: "89161234567" gives "+79161234567". An 11-digit number starting with 7 keeps
        // its 7 and gets a "+".
        if (digits.Length == 11 && (digits[0] == '8' || digits[0] == '7'))
            return "+7" + digits[1..];

        // Other input gets only a "+", and no 375 is added: nine local digits "291234567" become
        // "+291234567".
        return "+" + digits;
    }

    /// <summary>
    /// Checks whether the normalized phone has a valid format: 7 to 15 ASCII digits
    /// (without the leading "+").
    /// </summary>
    public static bool IsValid(string normalized)
    {
        if (string.IsNullOrEmpty(normalized)) return false;
        var digits = normalized[0] == '+' ? normalized[1..] : normalized;
        return digits.Length is >= 7 and <= 15 && digits.All(char.IsAsciiDigit);
    }

    public static IReadOnlyList<string> Distinct(params string?[]? variants)
    {
        if (variants is null) return Array.Empty<string>();
        var result = new List<string>();
        foreach (var variant in variants)
        {
            var normalized = Normalize(variant);
            // Inputs that normalize to empty are skipped. "80291234567" and "+375 29 123 45 67"
            // yield a single entry.
            if (normalized.Length > 0 && !result.Contains(normalized, StringComparer.Ordinal))
                result.Add(normalized);
        }
        return result;
    }
}
