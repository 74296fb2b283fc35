namespace FuneralCRM.Application.Authentication;

/// <summary>
/// Result of the tenant-data guard, for a page that decides whether the cached
/// data may be shown.
/// </summary>
public enum TenantDataGuardOutcome
{
    /// <summary>The stored data belongs to the current tenant and was kept.</summary>
    Kept,

    /// <summary>
    /// Stale data was swept.
    /// A page consulting this must not show what it just loaded, because it is
    /// the data this call erased.
    /// </summary>
    Purged
}
