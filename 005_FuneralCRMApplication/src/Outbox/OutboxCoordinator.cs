using FuneralCRM.Application.Authentication;
using FuneralCRM.Domain.Outbox;

namespace FuneralCRM.Application.Outbox;

/// <summary>
/// Owns the offline lifecycle for one authenticated account. It is the only component that claims,
/// sends, retries or restores operations, so the whole flow stays deterministic and testable
/// without a UI or a network.
///
/// Everything that changes the queue happens under one mutation lock and is persisted before the
/// lock is released. That makes "what was sent" equal "what is on disk", which in turn makes the
/// delivery bound to the single connection that is allowed to send: a crash mid-send leaves the
/// item marked as sending, the next launch recovers it, and only that account ever retries it.
/// Dispatch as a whole is serialized separately, so two triggers cannot send the same operation
/// twice.
/// </summary>
public sealed class OutboxCoordinator
{
    private readonly IOutboxStore store;
    private readonly IDeviceIdentity device;
    private readonly TimeProvider _timeProvider;
    private readonly SemaphoreSlim _mutation = new(1, 1);
    private readonly SemaphoreSlim _dispatch = new(1, 1);
    private readonly Dictionary<string, OutboxQueue> _cache = new(StringComparer.Ordinal);

    public OutboxCoordinator(IOutboxStore store, IDeviceIdentity device, TimeProvider? timeProvider = null)
    {
        this.store = store;
        this.device = device;
        _timeProvider = timeProvider ?? TimeProvider.System;
        LastKnownCounters = new OutboxCounters(0, 0, 0, 0, 0);
    }

    /// <summary>Latest derived counters, available without awaiting so UI bindings never race.</summary>
    public OutboxCounters LastKnownCounters { get; private set; }

    public event Action<OutboxCounters>? CountersChanged;

    /// <summary>Raised when new work is queued so the UI or a background loop can react promptly.</summary>
    public event Action? WorkAvailable;

    /// <summary>
    /// Queues one mutation. Returns the stored operation. The payload is stored verbatim: the
    /// coordinator draws no conclusions about its content.
    /// </summary>
    public async Task<OutboxOperation> EnqueueAsync(
        AuthSession session,
        string type,
        string aggregateId,
        string payloadJson,
        long? baseVersion = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);

        OutboxOperation? created = null;

        await MutateAsync(session, (queue, now) =>
        {
            // Superseding types first drop the older queued operations for the same aggregate, so
            // only the newest change for it remains.
            IReadOnlyList<OutboxOperation> operations = OutboxTypes.Supersedes(type)
                ? OutboxProjection.Supersede(queue.Operations, type, aggregateId)
                : queue.Operations;

            // Sequence numbers increase strictly per account and never reuse the value of a
            // removed operation, because LastSequence is kept on the queue itself.
            long sequence = queue.LastSequence + 1;
            created = new OutboxOperation(
                OperationId: Guid.NewGuid().ToString("N"),
                Type: type,
                AggregateId: aggregateId,
                DeviceId: device.DeviceId,
                UserId: session.UserId,
                UpdatedAt: now,
                Sequence: sequence,
                PayloadJson: payloadJson,
                Status: OutboxStatus.Pending,
                Attempts: 0,
                CreatedAt: now,
                BaseVersion: baseVersion);

            return queue with
            {
                LastSequence = sequence,
                Operations = [.. operations, created],
            };
        }, cancellationToken).ConfigureAwait(false);

        // Raised only after the new operation has been saved and the lock released, so listeners
        // that dispatch at once will find it on disk.
        WorkAvailable?.Invoke();

        // MutateAsync either runs the change or throws, so created is always set when this line is
        // reached.
        return created!;
    }

    /// <summary>
    /// Reads the account queue, or an empty one when nothing is stored for the account yet.
    /// </summary>
    public async Task<OutboxView> LoadAsync(AuthSession session, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);

        await _mutation.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            OutboxQueue queue;

            // A cache hit skips the store. From then on, the cache holds the account's latest
            // saved state, because every mutation writes it back.
            if (!_cache.TryGetValue(session.UserId, out queue!))
            {
                queue = await store.LoadAsync(session.UserId, cancellationToken).ConfigureAwait(false) ?? OutboxQueue.Empty;
                _cache[session.UserId] = queue;
            }

            LastKnownCounters = OutboxProjection.Count(queue.Operations);

            return new OutboxView(queue.Operations, LastKnownCounters);
        }
        finally
        {
            _mutation.Release();
        }
    }

    /// <summary>
    /// Puts back anything left in "sending" by an earlier run. Called once when a session becomes
    /// active, which is the moment the work stops belonging to the previous one.
    /// </summary>
    public Task RecoverClaimsAsync(AuthSession session, bool startup, CancellationToken cancellationToken = default)
    {
        return MutateAsync(session, (queue, now) => queue with
        {
            Operations = OutboxProjection.RecoverClaims(queue.Operations, now, startup),
        }, cancellationToken);
    }

    /// <summary>
    /// Sends everything that is due for a connection. The dispatch lease keeps two concurrent
    /// triggers (startup, reconnect, button) from sending the same operation twice.
    /// </summary>
    public async Task<OutboxDispatchResult> DispatchAsync(
        AuthSession session,
        IOutboxSender sender,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(sender);

        // A zero timeout means a second trigger returns at once with WasBusy and HasMore set
        // instead of queuing behind the running dispatch. The caller is expected to try again
        // later rather than wait.
        if (!await _dispatch.WaitAsync(0, cancellationToken).ConfigureAwait(false))
        {
            return new OutboxDispatchResult(0, 0, 0, WasBusy: true, HasMore: true);
        }

        try
        {
            // Claims whose lease has run out are put back before a new batch is selected. Without
            // this step, an item stuck in Sending from a cancelled dispatch would never be
            // selected again.
            await RecoverClaimsAsync(session, startup: false, cancellationToken).ConfigureAwait(false);

            IReadOnlyList<OutboxOperation> claimed = [];

            await MutateAsync(session, (queue, now) =>
            {
                IReadOnlyList<OutboxOperation> due = OutboxProjection.SelectBatch(queue.Operations, now)
                    .Where(operation => sender.SupportedTypes.Contains(operation.Type))
                    .ToArray();

                // Every item in the batch shares one lease deadline, computed from the time of the
                // claim. For example, a claim at now = 1,000,000 ms with a 30 s lease holds until
                // 1,030,000 ms.
                long lease = now + (long)OutboxRules.Lease.TotalMilliseconds;

                claimed = due.Select(operation => operation with
                {
                    Status = OutboxStatus.Sending,
                    LeaseUntil = lease,
                    UpdatedAt = now,
                    LastError = null,
                }).ToArray();

                // The claim is saved before any send starts, so a crash during sending leaves the
                // items marked Sending on disk and RecoverClaimsAsync can restore them.
                return queue with { Operations = Replace(queue.Operations, claimed) };
            }, cancellationToken).ConfigureAwait(false);

            if (claimed.Count == 0)
            {
                // HasMore reads the counters that the claim step just saved. Items that are
                // waiting on backoff, or whose type this sender does not support, keep it true.
                return new OutboxDispatchResult(0, 0, 0, WasBusy: false, HasMore: LastKnownCounters.Waiting > 0);
            }

            int sent = 0;
            int failed = 0;

            foreach (OutboxOperation operation in claimed)
            {
                // This checks the caller's token only, so a send timeout on one item does not stop
                // the rest of the batch.
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    timeout.CancelAfter(OutboxRules.SendTimeout);

                    await sender.SendAsync(session, operation, timeout.Token).ConfigureAwait(false);

                    // Completion uses the caller's token, not the timeout token. A send that
                    // finished just before its timeout is still recorded as Sent.
                    await CompleteAsync(session, operation.OperationId, cancellationToken).ConfigureAwait(false);

                    sent++;
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    // Shutdown or session switch: the lease releases the item.
                    throw;
                }
                catch (Exception exception)
                {
                    // Any exception that is not an OutboxSendException counts as Transient, so
                    // unexpected errors are retried with backoff rather than blocked at once.
                    OutboxFailureKind kind = exception is OutboxSendException typed ? typed.Kind : OutboxFailureKind.Transient;

                    await FailAsync(session, operation.OperationId, kind, Describe(exception), cancellationToken).ConfigureAwait(false);

                    failed++;
                }
            }

            // Cleanup runs once after the whole batch, not after each item. When claimed is empty,
            // the early return above skips it.
            await MutateAsync(session, (queue, now) => queue with
            {
                Operations = OutboxProjection.Cleanup(queue.Operations, now),
            }, cancellationToken).ConfigureAwait(false);

            return new OutboxDispatchResult(claimed.Count, sent, failed, WasBusy: false, HasMore: LastKnownCounters.Waiting > 0);
        }
        finally
        {
            _dispatch.Release();
        }
    }

    /// <summary>Operation that is waiting again right now; its attempt history stays intact.</summary>
    public Task RetryAsync(AuthSession session, string operationId, CancellationToken cancellationToken = default)
    {
        return MutateAsync(session, (queue, now) => queue with
        {
            Operations = Map(queue.Operations, operationId, operation => operation.Status != OutboxStatus.Failed
                ? operation
                : operation with { Status = OutboxStatus.Pending, Blocked = false, NextAttemptAt = null, UpdatedAt = now }),
        }, cancellationToken);
    }

    public async Task<int> RetryAllFailedAsync(AuthSession session, CancellationToken cancellationToken = default)
    {
        int affected = 0;

        await MutateAsync(session, (queue, now) =>
        {
            affected = queue.Operations.Count(operation => operation.Status == OutboxStatus.Failed);

            return queue with
            {
                Operations = queue.Operations.Select(operation => operation.Status != OutboxStatus.Failed
                    ? operation
                    : operation with { Status = OutboxStatus.Pending, Blocked = false, NextAttemptAt = null, UpdatedAt = now }).ToArray(),
            };
        }, cancellationToken).ConfigureAwait(false);

        if (affected > 0)
        {
            WorkAvailable?.Invoke();
        }

        return affected;
    }

    /// <summary>Removes an operation that was sent or that failed and is blocked.</summary>
    public async Task<bool> RemoveAsync(AuthSession session, string operationId, CancellationToken cancellationToken = default)
    {
        bool removed = false;

        await MutateAsync(session, (queue, _) =>
        {
            OutboxOperation? operation = queue.Operations.FirstOrDefault(candidate => candidate.OperationId == operationId);

            // Only Sent operations, or Failed operations that are also Blocked, can be removed.
            // Removing a retryable or in-flight item would lose a change that was never delivered.
            if (operation is null
                || !(operation.Status == OutboxStatus.Sent
                     || operation.Status == OutboxStatus.Failed && operation.Blocked))
            {
                return queue;
            }

            removed = true;

            return queue with { Operations = queue.Operations.Where(candidate => candidate.OperationId != operationId).ToArray() };
        }, cancellationToken).ConfigureAwait(false);

        return removed;
    }

    public async Task<int> ClearSentAsync(AuthSession session, CancellationToken cancellationToken = default)
    {
        int removed = 0;

        await MutateAsync(session, (queue, _) =>
        {
            removed = queue.Operations.Count(operation => operation.Status == OutboxStatus.Sent);

            return queue with { Operations = queue.Operations.Where(operation => operation.Status != OutboxStatus.Sent).ToArray() };
        }, cancellationToken).ConfigureAwait(false);

        return removed;
    }

    public async Task<int> ClearFailedAsync(AuthSession session, CancellationToken cancellationToken = default)
    {
        int removed = 0;

        await MutateAsync(session, (queue, _) =>
        {
            removed = queue.Operations.Count(operation => operation.Status == OutboxStatus.Failed && operation.Blocked);

            return queue with
            {
                Operations = queue.Operations.Where(operation => !(operation.Status == OutboxStatus.Failed && operation.Blocked)).ToArray(),
            };
        }, cancellationToken).ConfigureAwait(false);

        return removed;
    }

    /// <summary>Drops the account's whole queue, sent or not; used when the account signs out.</summary>
    public Task ClearAsync(AuthSession session, CancellationToken cancellationToken = default)
        => MutateAsync(session, (_, _) => OutboxQueue.Empty, cancellationToken);

    public async Task<IReadOnlySet<long>> PendingOrderIdsAsync(AuthSession session, CancellationToken cancellationToken = default)
    {
        OutboxView view = await LoadAsync(session, cancellationToken).ConfigureAwait(false);

        return OutboxProjection.PendingOrderIds(view.Operations);
    }

    private Task CompleteAsync(AuthSession session, string operationId, CancellationToken cancellationToken)
    {
        return MutateAsync(session, (queue, now) => queue with
        {
            Operations = Map(queue.Operations, operationId, operation => operation with
            {
                Status = OutboxStatus.Sent,
                UpdatedAt = now,
                LeaseUntil = null,
                NextAttemptAt = null,
                LastError = null,
            }),
        }, cancellationToken);
    }

    private Task FailAsync(AuthSession session, string operationId, OutboxFailureKind kind, string error, CancellationToken cancellationToken)
    {
        return MutateAsync(session, (queue, now) => queue with
        {
            Operations = Map(queue.Operations, operationId, operation =>
            {
                int attempts = operation.Attempts + 1;
                // Five failures, or one Permanent failure, block the item: it gets no
                // NextAttemptAt and is left alone until RetryAsync or RetryAllFailedAsync clears
                // Blocked. A transient failure on attempt 2 stays unblocked and is scheduled by
                // OutboxRules.NextAttemptAt from the attempt count and the operation id.
                bool blocked = kind == OutboxFailureKind.Permanent || attempts >= 5;

                return operation with
                {
                    Status = OutboxStatus.Failed,
                    Attempts = attempts,
                    Blocked = blocked,
                    UpdatedAt = now,
                    LeaseUntil = null,
                    LastError = error,
                    NextAttemptAt = blocked ? null : OutboxRules.NextAttemptAt(now, attempts, operation.OperationId),
                };
            }),
        }, cancellationToken);
    }

    /// <summary>
    /// Applies a change to the account queue atomically and persists it before the lock is
    /// released, so a suspended app or a crash can never leave disk and the running process
    /// disagreeing about what was sent.
    /// </summary>
    private async Task MutateAsync(AuthSession session, Func<OutboxQueue, long, OutboxQueue> change, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);

        await _mutation.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            OutboxQueue queue;

            if (!_cache.TryGetValue(session.UserId, out queue!))
            {
                // The loaded queue is not cached here. It is cached only after SaveAsync succeeds,
                // so a failed save leaves the cache unchanged.
                queue = await store.LoadAsync(session.UserId, cancellationToken).ConfigureAwait(false) ?? OutboxQueue.Empty;
            }

            // One timestamp per mutation keeps every field that the change sets consistent, such
            // as UpdatedAt, LeaseUntil and CreatedAt.
            long now = _timeProvider.GetUtcNow().ToUnixTimeMilliseconds();
            OutboxQueue next = change(queue, now);

            // Saving happens before the cache update. If SaveAsync throws, memory and disk both
            // keep the previous state.
            await store.SaveAsync(session.UserId, next, cancellationToken).ConfigureAwait(false);

            _cache[session.UserId] = next;
            LastKnownCounters = OutboxProjection.Count(next.Operations);
        }
        finally
        {
            _mutation.Release();
        }

        // The event is raised outside the lock, so a handler that calls back into the coordinator
        // cannot deadlock on _mutation.
        CountersChanged?.Invoke(LastKnownCounters);
    }

    private static IReadOnlyList<OutboxOperation> Replace(IReadOnlyList<OutboxOperation> operations, IReadOnlyList<OutboxOperation> updated)
    {
        if (updated.Count == 0)
        {
            return operations;
        }

        // Building a dictionary here would throw on duplicate ids. The claimed batch comes from
        // distinct queue entries.
        Dictionary<string, OutboxOperation> byId = updated.ToDictionary(operation => operation.OperationId, StringComparer.Ordinal);

        return operations.Select(operation => byId.TryGetValue(operation.OperationId, out OutboxOperation? replacement) ? replacement : operation).ToArray();
    }

    private static IReadOnlyList<OutboxOperation> Map(IReadOnlyList<OutboxOperation> operations, string operationId, Func<OutboxOperation, OutboxOperation> change)
    {
        return operations.Select(operation => operation.OperationId == operationId ? change(operation) : operation).ToArray();
    }

    /// <summary>
    /// Description for the attempt history that keeps the detail needed to tell a timeout apart
    /// from an invalid body.
    /// </summary>
    private static string Describe(Exception exception)
    {
        // OutboxSendException messages are recorded as they stand. Other exceptions are prefixed
        // with their type name, for example "TaskCanceledException: ...", so a timeout can be told
        // apart.
        return exception is OutboxSendException
            ? exception.Message
            : exception.GetType().Name + ": " + exception.Message;
    }
}
