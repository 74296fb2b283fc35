/*
 * Bundles a read-only list of outbox operations with an outbox counters value in one record.
 */
using FuneralCRM.Domain.Outbox;

namespace FuneralCRM.Application.Outbox;

public sealed record OutboxView(
    IReadOnlyList<OutboxOperation> Operations,
    OutboxCounters Counters);
