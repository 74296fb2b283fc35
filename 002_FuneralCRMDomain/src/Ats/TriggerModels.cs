/*
 * Models trigger alerts and their severities, with rules that convert severity to and from text,
 * validate a new trigger phrase against existing ones after trimming and lowercasing, and return
 * phrases or alerts as new sorted lists.
 */
namespace FuneralCRM.Domain.Ats;

/// <summary>
/// Declared in ascending order, so Low &lt; Medium &lt; High numerically; Ordered depends on this
/// to put High first.
/// </summary>
public enum TriggerSeverity
{
    Low,
    Medium,
    High
}

public sealed record TriggerAlert(
    string Id,
    DateTimeOffset CreatedAt,
    string TriggerWord = "",
    TriggerSeverity Severity = TriggerSeverity.Medium,
    string Type = "keyword",
    string Phone = "",
    string ClientName = "",
    string Excerpt = "",
    int? QualityScore = null,
    string? QualitySummary = null);

public static class WhisperRules
{
    /// <summary>
    /// Only an Admin passes, and only while gateOpen is true; every other role gets false even with
    /// the gate open.
    /// </summary>
    public static bool CanOpen(Security.UserRole role, bool gateOpen) => role == Security.UserRole.Admin && gateOpen;

    /// <summary>
    /// Null or unrecognized text falls back to Medium, e.g. " HIGH " gives High but "urgent" gives
    /// Medium.
    /// </summary>
    public static TriggerSeverity ParseSeverity(string value) => (value ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "low" => TriggerSeverity.Low,
        "high" => TriggerSeverity.High,
        _ => TriggerSeverity.Medium
    };

    public static string SeverityValue(TriggerSeverity severity) => severity switch
    {
        TriggerSeverity.Low => "low",
        TriggerSeverity.High => "high",
        _ => "medium"
    };

    public static string SeverityLabel(TriggerSeverity severity) => severity switch
    {
        TriggerSeverity.Low => "Низкая",
        TriggerSeverity.High => "Высокая",
        _ => "Средняя"
    };

    public static string Normalize(string word) => (word ?? string.Empty).Trim().ToLowerInvariant();

    public static string? ValidateWord(string word, IEnumerable<TriggerPhrase> existing)
    {
        ArgumentNullException.ThrowIfNull(existing);
        var normalized = Normalize(word);
        // Length is checked after trimming, so " a " is rejected as too short.
        if (normalized.Length < 2) return "Фраза слишком короткая.";
        // Existing words are normalized too, so "Foo " and "foo" count as duplicates; a null
        // result means the word is accepted.
        return existing.Any(phrase => Normalize(phrase.Word) == normalized) ? "Такая фраза уже есть." : null;
    }

    public static IReadOnlyList<TriggerPhrase> Ordered(IEnumerable<TriggerPhrase> phrases)
    {
        ArgumentNullException.ThrowIfNull(phrases);
        var rows = new List<TriggerPhrase>();
        // Highest severity first, with ties broken alphabetically under the current culture.
        rows.AddRange(phrases
            .OrderByDescending(phrase => phrase.Severity)
            .ThenBy(phrase => phrase.Word, StringComparer.CurrentCulture));
        return rows;
    }

    public static IReadOnlyList<TriggerAlert> Recent(IEnumerable<TriggerAlert> alerts, TriggerSeverity? severity = null)
    {
        ArgumentNullException.ThrowIfNull(alerts);
        var rows = new List<TriggerAlert>();
        rows.AddRange(alerts
            .Where(alert => severity is null || alert.Severity == severity.Value)
            .OrderByDescending(alert => alert.CreatedAt));
        return rows;
    }
}
