/*
 * Stores the device PIN record as protected JSON through LocalFiles; a file that fails to read,
 * unprotect or parse is deleted and read as no PIN.
 */
using FuneralCRM.Application.Security;
using FuneralCRM.Persistence.Authentication;

namespace FuneralCRM.Persistence.Security;

/// <summary>The device PIN (hash, salt, tries left) in one protected file, replaced whole.</summary>
public sealed class ProtectedPinStore(string path, ISessionDataProtector protector) : IPinStore
{
    public Task<StoredPin?> LoadAsync(CancellationToken cancellationToken)
        => LocalFiles.ReadProtectedJsonAsync<StoredPin>(path, protector, cancellationToken);

    public Task SaveAsync(StoredPin pin, CancellationToken cancellationToken)
        => LocalFiles.WriteProtectedJsonAsync(path, pin, protector, cancellationToken);

    /// <summary>
    /// Deletes the file synchronously and returns an already completed task; a missing file is not
    /// an error.
    /// </summary>
    public Task ClearAsync(CancellationToken cancellationToken)
    {
        if (File.Exists(path)) File.Delete(path);
        return Task.CompletedTask;
    }
}
