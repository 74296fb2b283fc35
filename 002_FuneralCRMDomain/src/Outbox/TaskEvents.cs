/*
 * Immutable records for a task status change, with optional completion time, or task deletion.
 */
namespace FuneralCRM.Domain.Outbox;

public sealed record TaskStatusPayload(
    long TaskId,
    long OrderId,
    string Status,
    long? CompletedAt,
    long UpdatedAt);

public sealed record TaskDeletePayload(long TaskId, long? OrderId, long UpdatedAt);
