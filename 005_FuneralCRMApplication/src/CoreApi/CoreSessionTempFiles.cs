/*
 * Builds paths for HTML preview files and empties two temp folders: the order-files cache located
 * by CoreOrderFilesCache.Root and the previews folder. Unlike Cleanup, Wipe ignores age and
 * removes every top-level entry it can. It skips roots that do not exist and entries whose
 * deletion fails with IO or access errors.
 */
namespace FuneralCRM.Application.CoreApi;

/// <summary>Временные каталоги CoreApi: кэш файлов заказа (<c>%TEMP%\FuneralPro\order-files</c>) и HTML-превью (<c>%TEMP%\FuneralPro\previews</c>).</summary>
public static class CoreSessionTempFiles
{
    public static string PreviewRoot(string tempPath) => Path.Combine(tempPath, "FuneralPro", "previews");

    /// <summary>
    /// A random 32-hex-digit name gives each preview its own file. The previews folder itself is
    /// not created here.
    /// </summary>
    public static string NewPreviewPath(string tempPath) => Path.Combine(PreviewRoot(tempPath), Guid.NewGuid().ToString("N") + ".html");

    /// <returns>Количество удалённых записей (каталогов и файлов).</returns>
    public static int Wipe(string tempPath)
    {
        var removed = 0;
        foreach (var root in new[] { CoreOrderFilesCache.Root(tempPath), PreviewRoot(tempPath) })
        {
            if (!Directory.Exists(root))
            {
                continue;
            }
            foreach (var entry in new DirectoryInfo(root).EnumerateFileSystemInfos())
            {
                try
                {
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
        }
        return removed;
    }
}
