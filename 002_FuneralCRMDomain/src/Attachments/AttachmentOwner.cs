namespace FuneralCRM.Domain.Attachments;

/// <summary>Who an attachment belongs to.</summary>
public enum AttachmentOwner
{
    /// <summary>
    /// Pairs with an owner id to locate the attachment.
    /// </summary>
    Order,
    Client,
    Deceased,
    Product
}
