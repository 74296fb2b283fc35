/*
 * Deletes stale top-level entries from the order-files cache under a temp path. Cleanup keeps
 * anything written at or after now minus maxAge, removes older directories with their contents and
 * older files, and returns how many deletions succeeded.
 */
namespace FuneralCRM.Application.CoreApi;

/// <summary>Кэш файлов заказа под <c>%TEMP%\FuneralPro\order-files</c>; очистка удаляет записи, не изменявшиеся дольше заданного срока.</summary>
public static class CoreOrderFilesCache
{
    public static string Root(string tempPath) => Path.Combine(tempPath, "FuneralPro", "order-files");
    /// <param name="maxAge">По умолчанию 1 день.</param>
    /// <returns>Количество удалённых каталогов и файлов.</returns>
    public static int Cleanup(string root, DateTime nowUtc, TimeSpan? maxAge = null)
    {
        if (!Directory.Exists(root))
        {
            return 0;
        }
        var cutoff = nowUtc - (maxAge ?? TimeSpan.FromDays(1));
        var removed = 0;
        foreach (var entry in new DirectoryInfo(root).EnumerateFileSystemInfos())
        {
            // Entries that are locked or access-denied are skipped and not counted, so the sweep
            // continues past them.
            try
            {
                // With the default age at 12:00 UTC, entries written since 12:00 the previous day
                // stay.
                if (entry.LastWriteTimeUtc >= cutoff)
                {
                    continue;
                }
                if (entry is DirectoryInfo directory)
                {
                    directory.Delete(recursive: true);
                }
                else
                {
                    entry.Delete();
                }
                removed++;
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
        return removed;
    }
}
