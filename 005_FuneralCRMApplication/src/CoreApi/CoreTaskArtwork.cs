/*
 * Chooses a task banner image from a task's type and, for custom tasks, its title. The type is
 * trimmed and upper-cased, then mapped to one of the names in Names. "custom" titles are
 * normalized and matched against fixed Russian phrases, which is the only way to reach "photo" and
 * "funeral_hall". The asset file name is built from the chosen name.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace FuneralCRM.Application.CoreApi;

public static class CoreTaskArtwork
{
    public static readonly IReadOnlyList<string> Names = Array.AsReadOnly(new[]
    {
        "driver", "porters", "digging", "transport", "priest", "custom", "callback", "funeral_hall", "photo"
    });

    /// <summary>
    /// A null, blank or unknown type gives "custom"; CEREMONY maps to "priest".
    /// </summary>
    public static string Name(string? type, string? title) => (type?.Trim().ToUpperInvariant() ?? "") switch
    {
        "DRIVER" => "driver",
        "PORTERS" => "porters",
        "DIGGING" => "digging",
        "TRANSPORT" => "transport",
        "CEREMONY" => "priest",
        "CALL_BACK" => "callback",
        "CUSTOM" => Custom(title ?? ""),
        _ => "custom"
    };

    public static string Asset(string? type, string? title) => "task_banner_" + Name(type, title) + ".png";

    static string Custom(string title)
    {
        var key = Normalize(title);
        if (key is "священник" or "заказать священника") return "priest";
        if (key is "фото" or "фотография" or "портрет" or "подготовить фото" or "заказать портрет"
            or "заказать фото" or "подготовить портрет" || IsPhotoProduct(title))
            return "photo";
        if (key is "траурный зал" or "заказать траурный зал") return "funeral_hall";
        return key is "перезвонить" ? "callback" : "custom";
    }

    static bool IsPhotoProduct(string title)
    {
        // Splits only at the first colon. For example, "Фото 3 шт.: заказать фото" passes because
        // the prefix holds a count of 3. A digit run too long for int fails TryParse, and a count
        // of 0 falls outside 1..999, so both return false.
        var parts = title.Split(':', 2);
        if (parts.Length != 2 || Normalize(parts[1]) is not "заказать фото") return false;
        var match = Regex.Match(parts[0].ToLowerInvariant().Replace('ё', 'е'),
            @"^\s*фото\s+([0-9]+)\s+шт\.?\s*$", RegexOptions.CultureInvariant);
        return match.Success && int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var count)
            && count is >= 1 and <= 999;
    }

    /// <summary>
    /// Lower-cases, folds ё to е and keeps only letter and digit runs joined by single spaces, so "
    /// Заказать, фото!" becomes "заказать фото".
    /// </summary>
    static string Normalize(string value) => string.Join(" ", Regex
        .Matches(value.ToLowerInvariant().Replace('ё', 'е'), @"[\p{L}\p{N}]+")
        .Select(m => m.Value));
}
