using System.Collections.Generic;
using System.Linq;
using FuneralCRM.Domain.Security;

namespace FuneralCRM.Domain.Company;

/// <summary>
/// Pure rules of post-funeral review collection: who may change the settings, how a district maps
/// to a file name, and how the message template and links are validated.
/// </summary>
public static class ReviewRules
{
    /// <summary>Shipped default text with a {links} placeholder.</summary>
    public const string DefaultTemplate = "Здравствуйте! Спасибо, что доверили нам организацию похорон. Будем благодарны, если оставите отзыв о нашей работе:\n{links}";

    /// <summary>
    /// Only UserRole.Admin may edit. Every other role gets false, including any role value not
    /// listed in the enum.
    /// </summary>
    public static bool CanEdit(UserRole role) => role == UserRole.Admin;

    /// <summary>
    /// File-name form of a district. Only "/" is unsafe in file names, so it becomes "_"
    /// ("Сектор 1/2" -> "Сектор_1_2"). Digits, letters, spaces and dashes are left as is;
    /// an empty district becomes "unknown".
    /// </summary>
    public static string Slug(string district)
    {
        // A null district is treated as empty. Trimming happens before the replace, so "  Сектор
        // 1/2 " becomes "Сектор 1_2" with no leading or trailing spaces. The ordinal replace
        // affects only the literal "/" character and does not depend on culture.
        var slug = (district ?? string.Empty).Trim().Replace("/", "_", System.StringComparison.Ordinal);
        // Null, empty and whitespace-only districts all reach this check with length zero, so they
        // share the single "unknown" file name.
        return slug.Length == 0 ? "unknown" : slug;
    }

    /// <summary>
    /// Distinct, non-empty trimmed district spellings found across cemeteries, ordered by their
    /// lower-case form in ordinal order. Case variants collapse to one entry, keeping the
    /// first-seen spelling.
    /// </summary>
    public static IReadOnlyList<string> DistrictsOf(IEnumerable<string?> cemeteryDistricts) =>
        [.. cemeteryDistricts
            .Select(district => district?.Trim())
            .Where(district => !string.IsNullOrEmpty(district))
            .Select(district => district!)
            .DistinctBy(district => district.ToLowerInvariant())
            .OrderBy(district => district.ToLowerInvariant(), System.StringComparer.Ordinal)];

    /// <returns>null when valid.</returns>
    public static string? ValidateTemplate(string template) =>
        string.IsNullOrWhiteSpace(template)
            ? "Текст сообщения не может быть пустым."
            : template.Contains("{links}", System.StringComparison.Ordinal)
                ? null
                : "В тексте должно быть место для ссылок: {links}.";

    /// <returns>null when valid; an empty link is valid.</returns>
    public static string? ValidateLink(string link) =>
        !string.IsNullOrWhiteSpace(link)
            && (!System.Uri.TryCreate(link.Trim(), System.UriKind.Absolute, out var uri)
                || uri.Scheme is not ("http" or "https"))
                ? "Ссылка должна начинаться с http:// или https://."
                : null;
}
