using FuneralCRM.Application.Authentication;
using FuneralCRM.Domain.Attachments;

namespace FuneralCRM.Application.Attachments;

/// <summary>
/// Files already stored on an order or a customer, and recording that a new
/// one belongs there.
///
/// Storage and the record are kept as two different things on purpose: a
/// mobile upload may store the bytes and then fail to attach, and nothing
/// else may ever name a file that was stored for one owner but recorded for
/// another. The job asking for that link is the server's.
/// </summary>
public interface IAttachmentsSource
{
    /// <summary>
    /// Returns only the records. The stored bytes are fetched separately through
    /// IAttachmentStorage.
    /// </summary>
    Task<IReadOnlyList<AttachmentRecord>> OfOrderAsync(AuthSession session, long orderId, CancellationToken cancellationToken);

    /// <summary>Records where a file belongs. The bytes are already stored.</summary>
    Task SaveAsync(AuthSession session, AttachmentRecord attachment, CancellationToken cancellationToken);

    /// <summary>
    /// Removes the record by its numeric id. The stored file has its own separate id.
    /// </summary>
    Task DeleteAsync(AuthSession session, long attachmentId, CancellationToken cancellationToken);
}
