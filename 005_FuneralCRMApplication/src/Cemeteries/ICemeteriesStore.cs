using FuneralCRM.Domain.Cemeteries;

namespace FuneralCRM.Application.Cemeteries;

/// <summary>
/// Local cemeteries boundary.
/// The Android implementation holds a synchronous Room/SQLite lock, so the
/// page must await this on a background queue rather than calling it on the UI
/// thread.
/// </summary>
public interface ICemeteriesStore
{
    /// <summary>
    /// Must not be called on the UI thread, because the implementation holds a synchronous SQLite
    /// lock.
    /// </summary>
    Task<CemeteriesSnapshot> LoadAsync(string userId, CancellationToken cancellationToken);

    /// <summary>
    /// Replaces the stored snapshot as a whole, per userId.
    /// </summary>
    Task SaveAsync(string userId, CemeteriesSnapshot snapshot, CancellationToken cancellationToken);
}
