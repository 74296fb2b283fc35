namespace FuneralCRM.Domain.Outbox;

/// <summary>
/// Payload for a Telegram document (file) row.
/// </summary>
/// <param name="MessageId">Local PK.</param>
/// <param name="Audience">Recipient channel/audience key.</param>
/// <param name="FilePath">Server path of the file to send.</param>
/// <param name="FileName">Display name shown in Telegram.</param>
/// <param name="Caption">Optional caption text.</param>
/// <param name="CreatedAt">Epoch ms when queued.</param>
/// <param name="Mime">Optional MIME type.</param>
public sealed record TelegramDocumentPayload(
    long MessageId,
    string Audience,
    string FilePath,
    string FileName,
    string? Caption,
    long CreatedAt,
    string? Mime = null);
