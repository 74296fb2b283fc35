/*
 * Resolves a named setting from the process environment first, falling back to a JSON file beside
 * the executable. The file is parsed once, lazily, on the first lookup that reaches it, and the
 * resulting ordinal, case-sensitive dictionary is reused for the process lifetime. Later edits to
 * the file are not seen until restart, while environment variables are re-read on every call.
 */
using System.Text.Json;

namespace FuneralCRM.Infrastructure;

/// <summary>
/// Настройки рядом с EXE: переменная окружения задаёт тот же ключ с приоритетом над файлом.
/// </summary>
public static class AppSettingsFile
{
    /// <summary>Имя файла настроек рядом с EXE.</summary>
    public const string FileName = "funeralcrm.json";

    /// <summary>
    /// Lazy with its default thread-safe mode, so Load runs at most once even when several first
    /// reads race.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, string>> Values = new(Load);

    /// <summary>
    /// Значение из окружения, иначе — из <c>funeralcrm.json</c> рядом с EXE по тому же имени; null, если нет.
    /// </summary>
    public static string? Read(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        var fromEnvironment = Environment.GetEnvironmentVariable(name);
        // A whitespace-only variable counts as unset and falls through to the file, e.g. NAME="  "
        // yields the file value.
        if (!string.IsNullOrWhiteSpace(fromEnvironment))
        {
            return fromEnvironment.Trim();
        }

        // Load keeps whitespace-only values as trimmed empty strings ("  " becomes ""), so this
        // check turns them into null.
        return Values.Value.TryGetValue(name, out var fromFile)
               && !string.IsNullOrWhiteSpace(fromFile)
            ? fromFile
            : null;
    }

    public static string Path => System.IO.Path.Combine(AppContext.BaseDirectory, FileName);

    private static IReadOnlyDictionary<string, string> Load()
    {
        try
        {
            if (!File.Exists(Path))
            {
                return new Dictionary<string, string>(StringComparer.Ordinal);
            }

            using var stream = File.OpenRead(Path);
            using var document = JsonDocument.Parse(stream);
            // A root that is an array or scalar yields no settings.
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return new Dictionary<string, string>(StringComparer.Ordinal);
            }

            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var property in document.RootElement.EnumerateObject())
            {
                // Numbers and booleans are skipped, so a port must be written as "8080", not 8080.
                if (property.Value.ValueKind != JsonValueKind.String)
                {
                    continue;
                }

                var value = property.Value.GetString();
                if (!string.IsNullOrEmpty(value))
                {
                    // If a key repeats, the indexer lets the later value win.
                    result[property.Name] = value.Trim();
                }
            }

            return result;
        }
        catch (Exception)
        {
            // Any read or parse failure, such as malformed JSON, is treated as an empty file,
            // leaving only environment values.
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }
    }
}
