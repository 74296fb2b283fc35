/*
 * Matches free-text queries against cemetery records. Every string first goes through Normalize:
 * lower case, ё folded to е, punctuation turned into spaces. Prepare then drops stop words from
 * the query; a query left empty matches nothing. Search scores each record with Rank, where a
 * lower number means a better match, and returns the best ones up to a limit. MatchesInput checks
 * for an exact match against the name, or the name plus district, for validating typed input.
 * Districts builds a list of distinct districts.
 */
using System.Text.RegularExpressions;

namespace FuneralCRM.Domain.Cemeteries;

public static partial class CemeterySearch
{
    public const int DefaultLimit = 20;

    /// <summary>
    /// Entries must already be in normalized form, because they are compared ordinally against
    /// words that Normalize has produced.
    /// </summary>
    private static readonly HashSet<string> StopWords = new(StringComparer.Ordinal)
    {
        "кладбище", "кладбища", "кладбищу", "кладбищем", "район", "р", "рн", "г", "город"
    };

    /// <summary>
    /// Runs of anything other than letters and decimal digits become one space, so "  Ёлкино, р-н "
    /// becomes "елкино р н". Null gives "".
    /// </summary>
    public static string Normalize(string? value)
    {
        var chars = (value ?? string.Empty).Trim().ToLowerInvariant().Replace('ё', 'е');
        var withoutPunctuation = NonSearchChars().Replace(chars, " ");
        return Whitespace().Replace(withoutPunctuation, " ").Trim();
    }

    /// <summary>
    /// Ties in rank are ordered by normalized name, then by district. A limit of zero or less, or a
    /// query made only of stop words, gives an empty list.
    /// </summary>
    public static IReadOnlyList<CemeteryRecord> Search(IEnumerable<CemeteryRecord> cemeteries, string? query, int limit = DefaultLimit)
    {
        var prepared = Prepare(query);
        if (prepared is null) return [];
        var ranked = new List<CemeteryRecord>();
        ranked.AddRange(cemeteries
            .Select(cemetery => (cemetery, rank: Rank(cemetery, prepared)))
            .Where(pair => pair.rank is not null)
            .OrderBy(pair => pair.rank!.Value)
            .ThenBy(pair => Normalize(pair.cemetery.Name), StringComparer.Ordinal)
            .ThenBy(pair => Normalize(pair.cemetery.District), StringComparer.Ordinal)
            .Take(limit)
            .Select(pair => pair.cemetery));
        return ranked;
    }

    /// <summary>
    /// Stop words are stripped from both sides here but not in Rank. So "Северное кладбище" matches
    /// a record named "Северное" with no district, and also a record with that name and district
    /// "Центральный" when the input is "северное центральный".
    /// </summary>
    public static bool MatchesInput(CemeteryRecord cemetery, string? input)
    {
        ArgumentNullException.ThrowIfNull(cemetery);
        var query = Prepare(input);
        if (query is null) return false;
        var name = WithoutStopWords(Normalize(cemetery.Name));
        var nameWithDistrict = Join(name, WithoutStopWords(Normalize(cemetery.District)));
        return query.Core == name || query.Core == nameWithDistrict;
    }

    /// <summary>
    /// Blank districts are skipped. Case-insensitive duplicates keep the casing seen first, and the
    /// result is sorted by the current culture.
    /// </summary>
    public static IReadOnlyList<string> Districts(IEnumerable<CemeteryRecord> cemeteries)
    {
        var result = new List<string>();
        result.AddRange(cemeteries
            .Select(cemetery => cemetery.District?.Trim())
            .Where(district => !string.IsNullOrEmpty(district))
            .Select(district => district!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(district => district, StringComparer.CurrentCulture));
        return result;
    }

    /// <summary>
    /// Tiers run from exact name (0), to name plus district (1), to prefix and substring matches on
    /// name, district and address, and then to token matches over all fields (60, 70). Because
    /// record names keep their stop words, the query "северное" against the name "Северное
    /// кладбище" falls through to rank 10.
    /// </summary>
    private static int? Rank(CemeteryRecord cemetery, PreparedQuery query)
    {
        var name = Normalize(cemetery.Name);
        var district = Normalize(cemetery.District);
        var address = Normalize(cemetery.Address);
        var full = Join(name, district, address);
        if (name == query.Core) return 0;
        if (Join(name, district) == query.Core) return 1;
        if (name.StartsWith(query.Core, StringComparison.Ordinal)) return 10;
        if (name.Contains(query.Core, StringComparison.Ordinal)) return 20;
        if (district.StartsWith(query.Core, StringComparison.Ordinal)) return 30;
        if (district.Contains(query.Core, StringComparison.Ordinal)) return 40;
        if (address.Contains(query.Core, StringComparison.Ordinal)) return 50;
        // Every query token must begin some word, so the token "сев" matches the word "северное".
        // Rank 70 allows a token to appear anywhere, even in the middle of a word.
        if (MatchesAllByPrefix(full, query.Tokens)) return 60;
        if (query.Tokens.All(token => full.Contains(token, StringComparison.Ordinal))) return 70;
        return null;
    }

    private static bool MatchesAllByPrefix(string full, IReadOnlyList<string> tokens)
    {
        var words = Words(full);
        return tokens.All(token => words.Any(word => word.StartsWith(token, StringComparison.Ordinal)));
    }

    private static PreparedQuery? Prepare(string? query)
    {
        var normalized = Normalize(query);
        if (normalized.Length == 0) return null;
        var tokens = Words(normalized).Where(word => !StopWords.Contains(word)).ToArray();
        var core = string.Join(' ', tokens);
        return core.Length == 0 ? null : new PreparedQuery(core, tokens);
    }

    private static string[] Words(string value) => value.Split(' ', StringSplitOptions.RemoveEmptyEntries);

    private static string WithoutStopWords(string normalized) =>
        string.Join(' ', Words(normalized).Where(word => !StopWords.Contains(word)));

    /// <summary>
    /// Empty parts are left out so that a missing district or address does not leave extra spaces.
    /// </summary>
    private static string Join(params string[] parts) => string.Join(' ', parts.Where(part => part.Length > 0));

    [GeneratedRegex(@"[^\p{L}\p{Nd}]+")]
    private static partial Regex NonSearchChars();
    [GeneratedRegex(@"\s+")]
    private static partial Regex Whitespace();

    private sealed record PreparedQuery(string Core, IReadOnlyList<string> Tokens);
}
