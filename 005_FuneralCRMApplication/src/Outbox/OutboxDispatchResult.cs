/*
 * Adds a failure kind to outbox send errors, and summarizes one dispatch pass as counts and flags.
 */
namespace FuneralCRM.Application.Outbox;

public sealed class OutboxSendException(
    OutboxFailureKind kind,
    string message,
    Exception? inner = null)
    : Exception(message, inner)
{
    public OutboxFailureKind Kind { get; } = kind;
}

public sealed record OutboxDispatchResult(int Attempted, int Sent, int Failed, bool WasBusy, bool HasMore);
