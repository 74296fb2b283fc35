namespace FuneralCRM.Domain.Outbox;

public enum OutboxStatus
{
    /// <summary>Queued, not yet handed to the transport.</summary>
    Pending,

    /// <summary>Transport I/O in flight.</summary>
    Sending,

    /// <summary>Delivered.</summary>
    Sent,

    /// <summary>Delivery failed.</summary>
    Failed
}

/// <summary>
/// Which transport delivers an outbox item.
/// </summary>
public enum OutboxChannel
{
    /// <summary>Data channel.</summary>
    Data,

    /// <summary>Telegram channel.</summary>
    Telegram
}
