/*
 * List transforms for the outbox queue: each method takes the current operations and returns a new
 * collection, leaving storage to the caller. Batch selection walks operations in Sequence order.
 * It keys them by OutboxTypes.Aggregate, so an operation that is held back stops later ones of the
 * same aggregate. Ready decides whether a single operation may go now. The other methods reset
 * stale claims, drop superseded or expired entries, and filter or count operations for display.
 */
namespace FuneralCRM.Domain.Outbox;
public static class OutboxProjection
{
    /// <summary>
    ///     Выбирает операции к отправке в порядке очереди: за проход не больше
    ///     20 ожидающих операций и 10 повторных после ошибки. Если операция
    ///     агрегата не готова или лимит исчерпан, следующие операции того же
    ///     агрегата в этот проход не берутся, чтобы не обогнать её.
    /// </summary>
    public static IReadOnlyList<OutboxOperation> SelectBatch(
        IEnumerable<OutboxOperation> operations,
        long now)
    {
        // There are two budgets per pass. Pending operations spend sending, and every other
        // non-sent status spends capacity, so retries and fresh work cannot crowd each other out.
        var sending = 20;
        var capacity = 10;
        // A key is added only when an operation is held back, not when one is selected. Several
        // ready operations of one aggregate can therefore go in the same batch, as long as none
        // before them was skipped.
        var claimed = new HashSet<string>(StringComparer.Ordinal);
        var selected = new List<OutboxOperation>();
        foreach (var operation in operations
            .Where(operation => operation.Status != OutboxStatus.Sent)
            .OrderBy(operation => operation.Sequence))
        {
            var aggregate = OutboxTypes.Aggregate(operation);
            if (claimed.Contains(aggregate))
                continue;
            var channelLimit = operation.Status == OutboxStatus.Pending
                ? sending
                : capacity;
            // A Sending operation is never Ready, so it claims its aggregate and holds its
            // successors back. Example: after 20 Pending operations are taken, the 21st sees a
            // limit of 0 and claims its aggregate. A later due Failed operation of another
            // aggregate can still use capacity.
            if (channelLimit == 0 || !Ready(operation, now))
            {
                claimed.Add(aggregate);
                continue;
            }
            if (operation.Status == OutboxStatus.Pending)
                sending--;
            else
                capacity--;
            selected.Add(operation);
        }
        return selected;
    }
    /// <summary>
    ///     Возвращает операции, зависшие в SENDING, в ожидание отправки: в штатном
    ///     проходе — те, у которых нет аренды или она истекла, а при запуске
    ///     приложения — все.
    /// </summary>
    public static IReadOnlyList<OutboxOperation> RecoverClaims(
        IEnumerable<OutboxOperation> operations,
        long now,
        bool startup) => operations.Select(operation =>
        operation.Status == OutboxStatus.Sending && (startup ||
            operation.LeaseUntil is not { } lease || lease <= now)
            ? operation with
            {
                Status = OutboxStatus.Pending,
                LeaseUntil = null,
                UpdatedAt = now,
                LastError = "Прервано аварийным завершением, будет отправлено повторно"
            }
            : operation).ToArray();
    /// <summary>
    ///     Удаляет ожидающие и ошибочные операции этого агрегата указанного
    ///     типа.
    /// </summary>
    public static IReadOnlyList<OutboxOperation> Supersede(
        IEnumerable<OutboxOperation> operations, string type,
        string aggregateId) => operations
        .Where(operation => !(operation.Type == type &&
            operation.AggregateId == aggregateId &&
         (operation.Status == OutboxStatus.Pending ||
            operation.Status == OutboxStatus.Failed)))
        .ToArray();
    /// <summary>
    ///     Удаляет старые отправленные операции: пользователю нужны ошибки,
    ///     а не бесконечный журнал успешных запросов.
    /// </summary>
    public static IReadOnlyList<OutboxOperation> Cleanup(
        IEnumerable<OutboxOperation> operations, long now)
    {
        // Sent operations last updated before now minus SentRetention are dropped. Operations in
        // any other status are kept regardless of age.
        var horizon = now - (long)OutboxRules.SentRetention.TotalMilliseconds;
        var remaining = operations.Where(operation => operation.Status != OutboxStatus.Sent ||
            operation.UpdatedAt >= horizon).ToList();
        // Above 2000 entries, the oldest Sent ones are removed to reach the cap. Example: 2300
        // remaining with 500 Sent removes the 300 oldest Sent. Unsent entries are never trimmed,
        // so the result can stay above 2000.
        if (remaining.Count <= 2000)
            return remaining;
        foreach (var operation in remaining
            .Where(operation => operation.Status == OutboxStatus.Sent)
            .OrderBy(Order)
            .Take(remaining.Count - 2000)
            .ToArray())
            remaining.Remove(operation);
        return remaining;
    }
    /// <summary>
    /// The channel filter is optional. Waiting covers both Pending and Sending, and an unrecognised
    /// filter yields nothing. Results are newest first, with Sequence breaking ties.
    /// </summary>
    public static IReadOnlyList<OutboxOperation> Apply(
        IEnumerable<OutboxOperation> operations, OutboxStatusFilter status,
        OutboxChannel? channel = null) => operations
        .Where(operation => !channel.HasValue ||
            OutboxTypes.Channel(operation.Type) == channel.Value)
        .Where(operation => status switch
        {
            OutboxStatusFilter.All => true,
            OutboxStatusFilter.Waiting => operation.Status ==
                OutboxStatus.Pending || operation.Status == OutboxStatus.Sending,
            OutboxStatusFilter.Sent => operation.Status ==
                OutboxStatus.Sent,
            OutboxStatusFilter.Failed => operation.Status ==
                OutboxStatus.Failed,
            _ => false
        })
        .OrderByDescending(operation => operation.CreatedAt)
        .ThenByDescending(operation => operation.Sequence)
        .ToArray();
    public static OutboxCounters Count(IEnumerable<OutboxOperation> operations)
    {
        // The input is materialised once so that a lazy sequence is not enumerated five times.
        // Blocked is counted regardless of status, so it overlaps the status counts.
        var all = operations as IReadOnlyList<OutboxOperation> ?? operations.ToArray();
        return new OutboxCounters(
            all.Count(operation => operation.Status == OutboxStatus.Pending),
            all.Count(operation => operation.Status == OutboxStatus.Sending),
            all.Count(operation => operation.Status == OutboxStatus.Sent),
            all.Count(operation => operation.Status == OutboxStatus.Failed),
            all.Count(operation => operation.Blocked));
    }
    /// <summary>
    ///     Идентификаторы заказов с операциями, которые ещё не дошли до ЦРМ.
    /// </summary>
    public static IReadOnlySet<long> PendingOrderIds(
        IEnumerable<OutboxOperation> operations) => operations
        .Where(operation => operation.Status != OutboxStatus.Sent)
        .Where(operation => operation.Type is OutboxTypes.OrderUpload or
            OutboxTypes.OrderStatus)
        .Select(operation => long.TryParse(operation.AggregateId,
            System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var id)
            ? id : (long?)null)
        .OfType<long>()
        .ToHashSet();
    /// <summary>
    /// An operation is due when NextAttemptAt is unset or not later than now. Pending is then
    /// always ready. Failed is ready only if it is not Blocked and has fewer than 5 attempts, so
    /// one with Attempts 5 stays unsent even when due.
    /// </summary>
    private static bool Ready(OutboxOperation operation, long now)
        => (operation.NextAttemptAt is null ||
            operation.NextAttemptAt <= now) &&
           operation.Status switch
           {
               OutboxStatus.Pending => true,
               OutboxStatus.Failed => !operation.Blocked &&
                   operation.Attempts < 5,
               _ => false
           };
    /// <summary>
    /// The sort key compares CreatedAt first, then Sequence.
    /// </summary>
    private static (long Created, long Sequence) Order(OutboxOperation operation)
        => (operation.CreatedAt, operation.Sequence);
}
