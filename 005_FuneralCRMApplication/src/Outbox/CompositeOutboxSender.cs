/*
 * Routes each outbox operation to one of several inner senders, chosen by operation type, and
 * advertises the union of their supported types. At least one sender is required.
 */
using FuneralCRM.Application.Authentication;
using FuneralCRM.Domain.Outbox;

namespace FuneralCRM.Application.Outbox;

public sealed class CompositeOutboxSender : IOutboxSender
{
    private readonly IReadOnlyList<IOutboxSender> _senders;

    public CompositeOutboxSender(params IOutboxSender[] senders)
    {
        ArgumentNullException.ThrowIfNull(senders);
        if (senders.Length == 0)
            throw new ArgumentException("Нужен хотя бы один отправитель.", nameof(senders));
        _senders = senders;
        // A type listed by more than one sender appears once here, since duplicates are dropped by
        // ordinal comparison.
        SupportedTypes = [.. senders.SelectMany(sender => sender.SupportedTypes).Distinct(StringComparer.Ordinal)];
    }

    public IReadOnlyCollection<string> SupportedTypes { get; }

    public Task SendAsync(AuthSession session, OutboxOperation operation, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(operation);
        // The first sender in constructor order that lists the type handles the operation. An
        // unmatched type throws a permanent failure rather than returning a task.
        var sender = _senders.FirstOrDefault(candidate => candidate.SupportedTypes.Contains(operation.Type));
        if (sender is not null)
            return sender.SendAsync(session, operation, cancellationToken);
        throw new OutboxSendException(
            OutboxFailureKind.Permanent,
            "Некому отправить операцию " + operation.Type + ".");
    }
}
