namespace FuneralCRM.WinUI;

/// <summary>
/// Каталог файлов, которые уходят в телеграм.
///
/// Каждый файл получает случайное имя; при резервировании нового имени каталог подметается
/// от файлов старше срока хранения.
/// </summary>
internal static class TelegramFiles
{
    /// <summary>Файлы держим две недели.</summary>
    private static readonly TimeSpan Retention = TimeSpan.FromDays(14);

    public static string Directory() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FuneralCRM", "telegram-files");

    /// <summary>Каталог существует и подметён; расширение — ровно то, что пойдёт телеграмом.</summary>
    public static string Reserve(string extension = ".pdf")
    {
        var directory = Directory();
        System.IO.Directory.CreateDirectory(directory);
        // The sweep runs before the name is returned, so a failed sweep is logged and never blocks
        // reserving a file.
        Sweep(directory);

        // A blank extension falls back to ".bin", so the file always has one.
        var useExtension = string.IsNullOrWhiteSpace(extension) ? ".bin" : extension;
        // The "N" format gives 32 hex digits with no hyphens, e.g. "3f2a…9c.pdf".
        return Path.Combine(directory, $"{Guid.NewGuid():N}{useExtension}");
    }

    /// <summary>
    /// Удаляет файлы старше срока хранения: без подметания каталог растёт бесконечно.
    /// </summary>
    private static void Sweep(string directory)
    {
        try
        {
            // A file last written 15 days ago falls before the cutoff and is deleted; one written
            // 13 days ago stays.
            var cutoff = DateTime.UtcNow - Retention;
            foreach (var file in System.IO.Directory.EnumerateFiles(directory))
            {
                if (File.GetLastWriteTimeUtc(file) < cutoff)
                {
                    File.Delete(file);
                }
            }
        }
        catch (Exception exception)
        {
            // Only the exception type is logged, not the message, which may hold paths.
            UiDiagnostics.Write($"TelegramFiles sweep failed: {exception.GetType().Name}");
        }
    }
}
