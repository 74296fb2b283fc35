/*
 * Holds a per-device journal of queued Telegram messages about order events, with each message's
 * delivery and retry state. Validate throws CoreApiException("telegram_journal_corrupt") on any
 * malformed field, and the journal validates every item it holds.
 */
namespace FuneralCRM.Application.CoreApi;


public sealed record CoreTelegramItem(
    string Id,
    string DeviceId,
    string SourceCommandId,
    string OrderId,
    string Event,
    string Channel,
    DateTimeOffset CreatedAt,
    CoreTelegramStatus Status = CoreTelegramStatus.Queued,
    string? Text = null,
    string? ErrorCode = null,
    string? RetryId = null,
    bool Attempted = false,
    bool RetryAttempted = false,
    bool RemoteExists = false,
    bool RetryUncertain = false,
    CoreTelegramDocument? Document = null)
{
    /// <summary>
    /// For example, command c with order_saved and admins gives c/order_saved/admins; a document
    /// adds its file id and type.
    /// </summary>
    public string SourceKey => $"{SourceCommandId}/{Event}/{Channel}" + (Document is null ? "" : $"/{Document.FileId}/{Document.Type}");
    public void Validate()
    {
        // Ids must be hyphenated GUIDs. RetryId is checked only when set, because && binds tighter
        // than ||.
        if (!Guid.TryParseExact(Id, "D", out _) || !Guid.TryParseExact(DeviceId, "D", out _) || RetryId is not null && !Guid.TryParseExact(RetryId, "D", out _) || Event is not ("order_saved" or "order_confirmed" or "order_completed" or "document_issued") || Channel is not ("admins" or "crew") || !Enum.IsDefined(Status)) throw new CoreApiException("telegram_journal_corrupt");
        CoreOrderIntent.Id(SourceCommandId);
        CoreOrderIntent.Id(OrderId);
        // Only document_issued items carry a document, and they may go only to admins.
        if (Event == "document_issued")
        {
            if (Document is null || Channel != "admins") throw new CoreApiException("telegram_journal_corrupt");
            Document.Validate();
        }
        else if (Document is not null) throw new CoreApiException("telegram_journal_corrupt");
    }
}
public sealed record CoreTelegramJournal(
    string DeviceId,
    CoreTelegramItem[] Items,
    string[] HandledSources,
    bool Initialized = false)
{
    /// <summary>
    /// A new journal gets a random device id and starts uninitialized.
    /// </summary>
    public static CoreTelegramJournal Empty() => new(Guid.NewGuid().ToString(), [], [], false);
    public void Validate()
    {
        // Item ids must be unique. The counts are capped at 20000 items and 200000 handled
        // sources.
        if (!Guid.TryParseExact(DeviceId, "D", out _) || Items is null || HandledSources is null || Items.Length > 20000 || HandledSources.Length > 200000 || Items.Select(i => i.Id).Distinct().Count() != Items.Length) throw new CoreApiException("telegram_journal_corrupt");
        foreach (var item in Items) { item.Validate(); if (item.DeviceId != DeviceId) throw new CoreApiException("telegram_journal_corrupt"); }
    }
}
public sealed record CoreTelegramCapabilities(bool Configured, bool Enabled, string[] Channels);
