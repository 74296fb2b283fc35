namespace FuneralCRM.Application.Authentication;

/// <summary>
/// The identity of the tenant whose data was last stored on this device.
/// </summary>
public interface ITenantDataMarkerStore
{
    /// <summary>
    /// Holds the tenant whose data is currently on the device. It is compared with the tenant just
    /// signed in to decide whether that data must be purged.
    /// </summary>
    Task<string?> LoadAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Save this only after a purge has finished, or the marker would claim data that was never
    /// swept.
    /// </summary>
    Task SaveAsync(string tenantId, CancellationToken cancellationToken);
}
