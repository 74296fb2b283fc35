using FuneralCRM.Domain.Catalog;

namespace FuneralCRM.Application.Catalog;

/// <summary>
/// Local catalog boundary.
/// The Android implementation holds a synchronous Room/SQLite lock, so the
/// page must await this on a background queue rather than calling it on the UI
/// thread.
/// </summary>
public interface ICatalogStore
{
    /// <summary>
    /// Must not be called on the UI thread, because the implementation holds a synchronous SQLite
    /// lock.
    /// </summary>
    Task<CatalogSnapshot> LoadAsync(string userId, CancellationToken cancellationToken);

    /// <summary>
    /// Writes the snapshot as a whole, per userId.
    /// </summary>
    Task SaveAsync(string userId, CatalogSnapshot snapshot, CancellationToken cancellationToken);
}
