namespace FuneralCRM.Domain.Outbox;

/// <summary>
/// Payload for a Telegram text message row.
/// </summary>
/// <param name="MessageId">Local PK.</param>
/// <param name="Audience">Recipient channel/audience key.</param>
/// <param name="Text">Message body.</param>
/// <param name="CreatedAt">Epoch ms when queued.</param>
public sealed record TelegramMessagePayload(
    long MessageId,
    string Audience,
    string Text,
    long CreatedAt);
