/*
 * Stores each company asset as one file in a single folder, named by
 * CompanyAssetRules.StorageFileName. An asset counts as saved only when its file exists and is
 * non-empty, and the file's last-write time serves as the asset's update time. Saves take a
 * one-slot semaphore and write a .tmp sibling that is then moved over the target.
 */
using FuneralCRM.Application.Company;
using FuneralCRM.Domain.Company;

namespace FuneralCRM.Persistence.Company;

/// <summary>
/// Хранит ресурсы компании как отдельные файлы в заданном каталоге.
/// </summary>
public sealed class FileCompanyAssetsStore : ICompanyAssetsStore
{
    private readonly string _directory;
    /// <summary>
    /// Holds one permit, so saves through this instance run one at a time; SavedAt, PathOf and
    /// Delete do not take it.
    /// </summary>
    private readonly SemaphoreSlim _gate;

    public FileCompanyAssetsStore(string directory)
    {
        _directory = directory;
        _gate = new SemaphoreSlim(1, 1);
    }

    public DateTimeOffset? SavedAt(CompanyAsset asset)
    {
        var info = new FileInfo(PathFor(asset));
        // A zero-length file is reported as not saved, so PathOf also returns null for it.
        return info is { Exists: true, Length: > 0 } ? info.LastWriteTimeUtc : null;
    }

    /// <returns>Путь файла или null, если он отсутствует.</returns>
    public string? PathOf(CompanyAsset asset)
    {
        var path = PathFor(asset);
        return SavedAt(asset) is null ? null : path;
    }

    public async Task SaveAsync(CompanyAsset asset, byte[] content, DateTimeOffset updatedAt, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(content);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(_directory);
            var path = PathFor(asset);
            var temporary = path + ".tmp";
            await File.WriteAllBytesAsync(temporary, content, cancellationToken).ConfigureAwait(false);
            File.Move(temporary, path, overwrite: true);
            // Runs after the move so that SavedAt later reports the caller's updatedAt instead of
            // the time the bytes were written.
            File.SetLastWriteTimeUtc(path, updatedAt.UtcDateTime);
        }
        finally
        {
            _gate.Release();
        }
    }

    public void Delete(CompanyAsset asset)
    {
        var path = PathFor(asset);
        if (File.Exists(path)) File.Delete(path);
    }

    private string PathFor(CompanyAsset asset) => Path.Combine(_directory, CompanyAssetRules.StorageFileName(asset));
}
