/*
 * Declares the outbox seams: a per-user OutboxQueue store, senders that deliver OutboxOperations
 * under an AuthSession, a device id and a saved long watermark.
 */
namespace FuneralCRM.Application.Outbox;

using FuneralCRM.Application.Authentication;
using FuneralCRM.Domain.Outbox;

public interface IDeviceIdentity
{
    string DeviceId { get; }
}

/// <summary>
/// Holds one long with no user key, unlike the per-user outbox store.
/// </summary>
public interface IIdWatermarkStore
{
    Task<long> LoadAsync(CancellationToken cancellationToken);
    Task SaveAsync(long value, CancellationToken cancellationToken);
}

public interface IOutboxSender
{
    IReadOnlyCollection<string> SupportedTypes { get; }
    Task SendAsync(AuthSession session, OutboxOperation operation, CancellationToken cancellationToken);
}

public interface IOutboxStore
{
    Task<OutboxQueue> LoadAsync(string userId, CancellationToken cancellationToken);
    Task SaveAsync(string userId, OutboxQueue queue, CancellationToken cancellationToken);
}

public enum OutboxFailureKind
{
    Transient,
    Permanent
}
