using FuneralCRM.Application.Authentication;
using FuneralCRM.Domain.Catalog;

namespace FuneralCRM.Application.Catalog;

/// <summary>
/// Uploads a catalog cover to Google Firebase Storage. The proxy's responses
/// here put the URL under <c>result.url</c> — a different envelope from the
/// <c>body.url</c> the office issue uploads use, and from the ATS `file_url`.
/// </summary>
public interface ICoverStorage
{
    /// <summary>
    /// Only uploads the file. Attaching it to an entry is a separate ICoverWriter call that takes
    /// the UploadedCover.
    /// </summary>
    Task<UploadedCover> UploadAsync(
        AuthSession session, CoverOwner owner, long ownerId, string fileName,
        Stream content, CancellationToken cancellationToken);
}
