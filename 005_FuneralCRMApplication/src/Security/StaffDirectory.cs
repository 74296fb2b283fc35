namespace FuneralCRM.Application.Security;

using FuneralCRM.Application.Authentication;
using FuneralCRM.Domain.Staff;

/// The authenticated backend staff directory (#705 step 1) — the desktop's
/// Firestore staff query, read-only.
public interface IStaffDirectorySource
{
    /// <summary>
    /// Read-only staff list from the backend.
    /// </summary>
    Task<IReadOnlyList<StaffMember>> DownloadAsync(AuthSession session, CancellationToken cancellationToken);
}

/// <summary>
/// Application-owned per-profile SQLite cache of the staff directory (#576),
/// mirroring the grants-store design: cache-first, always reconciled to
/// the backend (which composes the readable staff projection via the
/// cache-first Core read, so an island read still serves the last snapshot), with no quarantine (stale is
/// reconciled, not quarantined — the audit is copy-if-exists; the staff
/// slice keeps none).
///
/// <para>Ownership note: the desktop kept the directory in a plain preferences
/// entry shared by every local account. The pinned rule wins here —
/// OWNED cached data is never exposed across different authenticated
/// identities — so the mobile cache is per-profile, and a sign-out/account
/// switch discards the stored profile (which is the user's data).
/// Acceptable: staff change rarely and the backend read is authoritative.</para>
/// </summary>
public interface IStaffStore
{
    /// <summary>
    /// Loads only this profile's cached staff; other accounts' rows are never returned.
    /// </summary>
    Task<IReadOnlyList<StaffMember>> LoadAsync(string userId, CancellationToken cancellationToken);
    /// <summary>
    /// Replaces the profile's cached staff with the backend read.
    /// </summary>
    Task SaveAsync(string userId, IReadOnlyList<StaffMember> staff, CancellationToken cancellationToken);
}
