using System.Globalization;
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Outbox;
using FuneralCRM.Domain.Outbox;
using FuneralCRM.Domain.Security;
using FuneralCRM.Domain.Stock;

namespace FuneralCRM.Application.Stock;

/// <summary>A stock change as queued, or why it was not.</summary>
public sealed record StockCommandResult(bool Success, string? ErrorMessage = null);

/// <summary>
/// Stock changes that are queued but not yet on the server, per product in queue order, so a
/// screen can show the level they will lead to.
/// </summary>
public sealed class PendingStock
{
    private readonly IReadOnlyDictionary<long, IReadOnlyList<StockPendingOperation>> byProduct;

    private PendingStock(IReadOnlyDictionary<long, IReadOnlyList<StockPendingOperation>> byProduct) => this.byProduct = byProduct;

    public static PendingStock Empty { get; } = new(new Dictionary<long, IReadOnlyList<StockPendingOperation>>());

    public IReadOnlyList<StockPendingOperation> For(long productId)
        => byProduct.TryGetValue(productId, out var operations) ? operations : [];

    public bool Any(long productId) => byProduct.ContainsKey(productId);

    /// <summary>Every stock move or set of the queue that has not been sent.</summary>
    public static PendingStock From(IEnumerable<OutboxOperation> operations)
    {
        var pending = new Dictionary<long, List<StockPendingOperation>>();
        foreach (var operation in operations.Where(operation => operation.Status != OutboxStatus.Sent).OrderBy(operation => operation.Sequence))
        {
            (long ProductId, StockPendingOperation Change)? entry = operation.Type switch
            {
                OutboxTypes.StockMove when OutboxPayloadJson.TryDeserialize<StockMovePayload>(operation.PayloadJson) is { } move
                    => (move.ProductId, new StockPendingOperation.Move(move.Delta)),
                OutboxTypes.StockSet when OutboxPayloadJson.TryDeserialize<StockSetPayload>(operation.PayloadJson) is { } set
                    => (set.ProductId, new StockPendingOperation.Set(set.Quantity)),
                _ => null,
            };
            if (entry is not { } found) continue;
            if (!pending.TryGetValue(found.ProductId, out var list)) pending[found.ProductId] = list = [];
            list.Add(found.Change);
        }
        return new PendingStock(pending.ToDictionary(pair => pair.Key, pair => (IReadOnlyList<StockPendingOperation>)pair.Value));
    }
}

/// <summary>
/// Stock changes go through the outbox: a move adds a delta once (its key makes a replay
/// harmless), a set puts an absolute level, and "out of stock" sets zero and blocks restocking.
/// </summary>
public sealed class StockCoordinator(OutboxCoordinator outbox, MonotonicIdFactory ids, TimeProvider? timeProvider = null)
{
    private readonly TimeProvider clock = timeProvider ?? TimeProvider.System;

    public async Task<PendingStock> PendingAsync(AuthSession session, CancellationToken cancellationToken = default)
        => PendingStock.From((await outbox.LoadAsync(session, cancellationToken).ConfigureAwait(false)).Operations);

    /// <summary>A manual change by the given amount.</summary>
    public async Task<StockCommandResult> AdjustAsync(AuthSession session, long productId, int delta, CancellationToken cancellationToken = default)
    {
        if (Refused(session) is { } refused) return refused;
        var key = StockRules.ManualMoveKey(await ids.NextAsync(cancellationToken).ConfigureAwait(false));
        return await MoveAsync(session, productId, delta, StockMoveReason.Manual, null, key, cancellationToken).ConfigureAwait(false);
    }

    public Task<StockCommandResult> SetAsync(AuthSession session, long productId, int quantity, CancellationToken cancellationToken = default)
    {
        if (Refused(session) is { } refused) return Task.FromResult(refused);
        return StockRules.IsValidQuantity(quantity)
            ? QueueSetAsync(session, new StockSetPayload(productId, quantity, Now()), cancellationToken)
            : Task.FromResult(new StockCommandResult(false, "Недопустимый остаток."));
    }

    public Task<StockCommandResult> MarkOutOfStockAsync(AuthSession session, long productId, CancellationToken cancellationToken = default)
    {
        if (Refused(session) is { } refused) return Task.FromResult(refused);
        return QueueSetAsync(session, new StockSetPayload(productId, 0, Now(), RestockBlocked: true), cancellationToken);
    }

    /// <summary>Queues one movement under its once-only key; orders use it to write stock off.</summary>
    public async Task<StockCommandResult> MoveAsync(
        AuthSession session, long productId, int delta, string reason, long? orderId, string moveKey, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentException.ThrowIfNullOrWhiteSpace(moveKey);
        if (!StockRules.IsValidDelta(delta)) return new StockCommandResult(false, "Недопустимое изменение остатка.");
        var payload = new StockMovePayload(moveKey, productId, delta, reason, orderId, Now());
        await outbox.EnqueueAsync(session, OutboxTypes.StockMove, moveKey, OutboxPayloadJson.Serialize(payload), cancellationToken: cancellationToken).ConfigureAwait(false);
        return new StockCommandResult(true);
    }

    private async Task<StockCommandResult> QueueSetAsync(AuthSession session, StockSetPayload payload, CancellationToken cancellationToken)
    {
        await outbox.EnqueueAsync(session, OutboxTypes.StockSet, payload.ProductId.ToString(CultureInfo.InvariantCulture),
            OutboxPayloadJson.Serialize(payload), cancellationToken: cancellationToken).ConfigureAwait(false);
        return new StockCommandResult(true);
    }

    private static StockCommandResult? Refused(AuthSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        return AccessPolicy.Allows(session.Role, Permission.EditStock) ? null : new StockCommandResult(false, "Недостаточно прав для изменения остатков.");
    }

    private long Now() => clock.GetUtcNow().ToUnixTimeMilliseconds();
}
