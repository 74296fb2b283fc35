using FuneralCRM.Application.Authentication;
using FuneralCRM.Domain.Catalog;

namespace FuneralCRM.Application.Catalog;

/// <summary>
/// Writes an uploaded cover onto a catalog entry.
/// </summary>
public interface ICoverWriter
{
    /// <summary>
    /// Takes the UploadedCover that ICoverStorage returned, so the upload has to finish first.
    /// </summary>
    Task SetCoverAsync(
        AuthSession session,
        CoverOwner owner, long ownerId,
        UploadedCover cover,
        CancellationToken cancellationToken);
}
