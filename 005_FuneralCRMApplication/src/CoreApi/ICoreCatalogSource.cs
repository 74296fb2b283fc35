namespace FuneralCRM.Application.CoreApi;

/// <summary>
/// Public catalog, images, size chart and upload-availability boundary. The
/// accepted reference never follows a write or changes a context; write-ahead
/// availability is suppressed during an active write window.
/// </summary>
public interface ICoreCatalogSource
{
    /// <summary>
    /// The accepted reference never follows a write. Write-ahead availability is hidden while a
    /// write is active.
    /// </summary>
    Task<CoreCatalogSnapshot> ReadAsync(CoreSnapshot session, CancellationToken ct);
}
