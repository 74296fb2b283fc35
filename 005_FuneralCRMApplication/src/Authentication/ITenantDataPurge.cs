namespace FuneralCRM.Application.Authentication;

/// <summary>
/// Erases the tenant-scoped data this device has stored.
/// </summary>
public interface ITenantDataPurge
{
    /// <summary>
    /// Erases everything stored for the tenant, not just one user's data, so it is heavier than
    /// ILocalDataPurge.
    /// </summary>
    Task PurgeAsync(CancellationToken cancellationToken);
}
