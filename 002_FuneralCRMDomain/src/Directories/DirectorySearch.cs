/*
 * Filters client and deceased records by a free-text query and returns them sorted. Both the query
 * and each field go through Normalize before a substring comparison, and a query that normalizes
 * to empty returns every record. Ties in UpdatedAt (newest first) are broken by name.
 */
using System.Text.RegularExpressions;

namespace FuneralCRM.Domain.Directories;

/// <summary>Детерминированный поиск: оффлайн и онлайн дают одинаковый порядок.</summary>
public static partial class DirectorySearch
{
    /// <summary>
    /// Lowercases, maps ё to е, turns runs of non-letter, non-digit characters into single spaces
    /// and trims. For example, "  Ёлкин, И.  " becomes "елкин и".
    /// </summary>
    public static string Normalize(string? value) =>
        Whitespace().Replace(
            NonSearchChars().Replace((value ?? string.Empty).Trim().ToLowerInvariant().Replace('ё', 'е'), " "),
            " ").Trim();

    public static IReadOnlyList<ClientRecord> Clients(IEnumerable<ClientRecord> clients, string? query)
    {
        var normalized = Normalize(query);
        // Phone matching uses digits only. For example, "+7 (900)" becomes "7900". A query without
        // digits never matches on phone.
        var digits = Digits(query);
        return clients
            .Where(client => normalized.Length == 0
                || Normalize(client.FullName).Contains(normalized, StringComparison.Ordinal)
                || Normalize(client.Address).Contains(normalized, StringComparison.Ordinal)
                || (digits.Length > 0 && Digits(client.Phone).Contains(digits, StringComparison.Ordinal)))
            .OrderByDescending(client => client.UpdatedAt).ThenBy(client => client.FullName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public static IReadOnlyList<DeceasedRecord> Deceased(IEnumerable<DeceasedRecord> deceased, string? query)
    {
        var normalized = Normalize(query);
        return deceased
            .Where(record => normalized.Length == 0 || Normalize(record.FullName).Contains(normalized, StringComparison.Ordinal))
            .OrderByDescending(record => record.UpdatedAt).ThenBy(record => record.FullName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static string Digits(string? value) => new(((value ?? string.Empty)).Where(char.IsDigit).ToArray());
    [GeneratedRegex(@"[^\p{L}\p{Nd}]+")] private static partial Regex NonSearchChars();
    [GeneratedRegex(@"\s+")] private static partial Regex Whitespace();
}
