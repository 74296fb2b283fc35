namespace FuneralCRM.Domain.Outbox;

/// <summary>
/// Status filter for the outbox journal list.
/// </summary>
public enum OutboxStatusFilter
{
    All,
    /// <summary>Waiting + in-flight (pending + sending).</summary>
    Waiting,
    Sent,
    Failed
}
