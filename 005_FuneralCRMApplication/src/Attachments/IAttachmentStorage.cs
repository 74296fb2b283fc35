using FuneralCRM.Application.Authentication;
using FuneralCRM.Domain.Attachments;

namespace FuneralCRM.Application.Attachments;

/// <summary>Moving the stored object, kept apart from the record that names it.</summary>
public interface IAttachmentStorage
{
    /// <summary>Sends one file to attach to an order or a customer.</summary>
    Task<UploadedAttachment> UploadAsync(
        AuthSession session, AttachmentOwner owner, long ownerId,
        string fileName, string contentType, Stream content,
        CancellationToken cancellationToken);

    /// <summary>Fetches a stored file by its id, for inspection.</summary>
    Task DownloadAsync(AuthSession session, string fileId, Stream destination, CancellationToken cancellationToken);
}
