using FuneralCRM.Application.Authentication;
using FuneralCRM.Domain.Company;

namespace FuneralCRM.Application.Company;

/// <summary>
/// Company logo and favicon — server-side state that survives logout, with no
/// per-tenant path component and no per-asset local copy on disk (one slot per
/// asset kind, overwritten in place).
/// </summary>
public interface ICompanyAssetsRemoteSource
{
    /// <summary>
    /// Reads the server-side state of the logo and favicon. That state survives logout.
    /// </summary>
    Task<CompanyAssetsState> ReadStateAsync(AuthSession session, CancellationToken cancellationToken);

    /// <summary>
    /// Returns the bytes of one asset slot. Saving them locally is left to the caller.
    /// </summary>
    Task<byte[]> DownloadAsync(CompanyAsset asset, AuthSession session, CancellationToken cancellationToken);

    /// <summary>
    /// Finalizes the occupancy fence on success. On failure the fence is
    /// deliberately NOT touched, so a second tap while this is still running
    /// cannot start a concurrent upload of the same asset.
    /// </summary>
    Task UploadAsync(CompanyAsset asset, byte[] content, DateTimeOffset updatedAt, AuthSession session, CancellationToken cancellationToken);

    /// <summary>No occupancy fence of its own; a re-tap simply overwrites.</summary>
    Task RemoveAsync(CompanyAsset asset, AuthSession session, CancellationToken cancellationToken);
}
