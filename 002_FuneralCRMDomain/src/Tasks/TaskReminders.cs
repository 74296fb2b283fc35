/*
 * Supplies reminder intervals in minutes: a preset list, a Russian display title for any value,
 * and parsing of a custom interval the operator types.
 */
using System.Globalization;

namespace FuneralCRM.Domain.Tasks;

/// <summary>Варианты напоминаний (в минутах), как в эталоне Angular.</summary>
public static class TaskReminders
{
    public const int Default = 120;
    public const int MaxMinutes = 44_640;

    public static IReadOnlyList<int> Options => [15, 60, Default, 1_440, 2_880];

    /// <summary>
    /// Values outside the presets get a generic title, so 90 reads "Каждые 90 мин.".
    /// </summary>
    public static string OptionTitle(int minutes) => minutes switch
    {
        15 => "Каждые 15 минут",
        60 => "Каждый час",
        120 => "Каждые 2 часа",
        1_440 => "Раз в сутки",
        2_880 => "Раз в 2 дня",
        _ => "Каждые " + minutes.ToString(CultureInfo.InvariantCulture) + " мин.",
    };

    public static string Title(bool enabled, int? minutes)
        => enabled && minutes is > 0 ? OptionTitle(minutes.Value) : "Без напоминаний";

    /// <summary>Как <c>parsePositiveMinutes</c> эталона: только целое 1–44640.</summary>
    public static int? ParseCustom(string? text)
    {
        var normalized = (text ?? string.Empty).Trim();
        // The ASCII digit check rejects signs, inner spaces and digits from other scripts.
        if (normalized.Length == 0 || !normalized.All(char.IsAsciiDigit))
        {
            return null;
        }

        // Overlong input fails TryParse, and 0 or anything above MaxMinutes also yields null.
        return int.TryParse(normalized, NumberStyles.None, CultureInfo.InvariantCulture, out var value)
            && value is > 0 and <= MaxMinutes ? value : null;
    }
}
