/*
 * Runs the client-side order transitions. Confirming writes stock off item by item through
 * StockCoordinator. Completing may upload a cash-balance payment and closes the order's tasks.
 * Deleting queues a single ORDER_DELETE operation. Each command checks the session's permission,
 * and where it applies the current status, before changing anything, and reports rule failures as
 * an OrderCommandResult instead of throwing. PendingStatusAsync reads the unsent outbox operations
 * back to show the status an order will have once the queue flushes.
 */
using System.Globalization;
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Outbox;
using FuneralCRM.Application.Stock;
using FuneralCRM.Application.Tasks;
using FuneralCRM.Domain.Orders;
using FuneralCRM.Domain.Outbox;
using FuneralCRM.Domain.Security;
using FuneralCRM.Domain.Stock;
using FuneralCRM.Domain.Tasks;

namespace FuneralCRM.Application.Orders;

/// <summary>
/// Permission and status failures carry a message from this class, while a failed stock write-off
/// passes on whatever message the stock result had, which may be null.
/// </summary>
public sealed record OrderCommandResult(bool Success, string? ErrorMessage = null);

/// <summary>
/// Order state transitions. Confirming and completing also enqueue an <c>ORDER_STATUS</c>
/// operation so the server reflects the change as soon as the outbox flushes.
/// </summary>
public sealed class OrderWorkflowCoordinator
{
    private OutboxCoordinator _outbox;
    private StockCoordinator _stock;
    private TasksCoordinator _tasks;
    /// <summary>
    /// Optional; when null, both confirm and complete skip notification entirely.
    /// </summary>
    private IOrderNotifier? _notifier;
    /// <summary>
    /// Source of every timestamp this class puts into payloads or passes to CompletionPayment; it
    /// defaults to the system clock.
    /// </summary>
    private readonly TimeProvider _timeProvider;

    public OrderWorkflowCoordinator(
        OutboxCoordinator outbox,
        StockCoordinator stock,
        TasksCoordinator tasks,
        TimeProvider? timeProvider = null,
        IOrderNotifier? notifier = null)
    {
        _outbox = outbox;
        _stock = stock;
        _tasks = tasks;
        _notifier = notifier;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// Steps run in a fixed order: permission, status, stock write-offs, the CONFIRMED status
    /// operation, then notification. A failing write-off returns at once, so write-offs already
    /// made stay applied and no status is queued.
    /// </summary>
    public async Task<OrderCommandResult> ConfirmAsync(
        AuthSession session,
        OrderDetailsSnapshot snapshot,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(snapshot);
        if (!AccessPolicy.Allows(session.Role, Permission.ConfirmOrder))
            return new OrderCommandResult(false, "Недостаточно прав для подтверждения заказа.");
        OrderRecord order = snapshot.Order;
        if (!OrderWorkflowRules.CanConfirm(order.Status))
            return new OrderCommandResult(
                false,
                $"Заказ в статусе «{OrderDetailsProjection.StatusTitle(order.Status)}» подтвердить нельзя.");
        // One write-off per entry from OrderWorkflowRules.WriteOffs, each keyed by
        // StockRules.OrderMoveKey built from the order id and that item's id, so every item gets
        // its own move key.
        foreach (OrderWriteOff writeOff in OrderWorkflowRules.WriteOffs(snapshot.Items))
        {
            // The quantity is negated because a write-off lowers stock: 3 units become a move of
            // -3.
            StockCommandResult writeOffResult = await _stock.MoveAsync(
                session,
                writeOff.ProductId,
                -writeOff.Quantity,
                "ORDER_CONFIRM",
                order.Id,
                StockRules.OrderMoveKey(order.Id, writeOff.OrderItemId),
                cancellationToken).ConfigureAwait(false);
            if (!writeOffResult.Success)
                return new OrderCommandResult(false, writeOffResult.ErrorMessage);
        }
        // Reached only after every write-off succeeded.
        await EnqueueStatusAsync(session, order.Id, "CONFIRMED", cancellationToken)
            .ConfigureAwait(false);
        if (_notifier is not null)
        {
            try
            {
                await _notifier
                    .OrderConfirmedAsync(session, order, snapshot.Contacts, snapshot.Items, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
            }
        }
        return new OrderCommandResult(true);
    }

    /// <summary>
    /// payments goes to CompletionPayment together with the order and the current time; a non-null
    /// result is uploaded as a payment. A null orderTasks skips task closing.
    /// </summary>
    public async Task<OrderCommandResult> CompleteAsync(
        AuthSession session,
        OrderDetailsSnapshot snapshot,
        IEnumerable<OrderPaymentRecord> payments,
        IEnumerable<TaskRecord>? orderTasks = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(snapshot);
        if (!AccessPolicy.Allows(session.Role, Permission.CompleteOrder))
            return new OrderCommandResult(false, "Недостаточно прав для завершения заказа.");
        OrderRecord order = snapshot.Order;
        if (!OrderWorkflowRules.CanComplete(order.Status))
            return new OrderCommandResult(false, "Завершить можно только подтверждённый заказ.");
        DateTimeOffset now = _timeProvider.GetUtcNow();
        OrderPaymentRecord? cashBalance = OrderWorkflowRules.CompletionPayment(order, payments, now);
        if (cashBalance is not null)
        {
            // CreatedAt is sent as Unix milliseconds, the same timestamp form used by the other
            // payloads here.
            var payload = new PaymentUploadPayload(
                cashBalance.Id,
                cashBalance.OrderId,
                cashBalance.Amount,
                cashBalance.Type,
                cashBalance.Note,
                cashBalance.CreatedAt.ToUnixTimeMilliseconds());
            await _outbox.EnqueueAsync(
                session,
                "PAYMENT_UPLOAD",
                cashBalance.Id.ToString(CultureInfo.InvariantCulture),
                OutboxPayloadJson.Serialize(payload),
                cancellationToken: cancellationToken).ConfigureAwait(false);
        }

        // Tasks are closed before DONE is queued, so a failure here leaves no DONE status in the
        // outbox.
        if (orderTasks is not null)
            await _tasks.CloseForCompletedOrderAsync(session, orderTasks, order.Id, cancellationToken)
                .ConfigureAwait(false);

        await EnqueueStatusAsync(session, order.Id, "DONE", cancellationToken)
            .ConfigureAwait(false);
        if (_notifier is not null)
        {
            try
            {
                await _notifier.OrderCompletedAsync(session, order, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
            }
        }
        return new OrderCommandResult(true);
    }

    /// <summary>
    /// Checks only the permission, not the order status, and moves no stock; it queues one
    /// ORDER_DELETE listing the item ids.
    /// </summary>
    public async Task<OrderCommandResult> DeleteAsync(
        AuthSession session,
        OrderDetailsSnapshot snapshot,
        IReadOnlyList<long>? extraItemIds = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(snapshot);
        if (!AccessPolicy.Allows(session.Role, Permission.DeleteOrder))
            return new OrderCommandResult(false, "Удалять заказы может только администратор.");
        // Snapshot item ids and extraItemIds are merged and deduplicated: items 1,2 with extras
        // 2,5 give [1,2,5].
        long[] itemIds = snapshot.Items.Select(item => item.Id)
            .Concat(extraItemIds ?? Array.Empty<long>())
            .Distinct()
            .ToArray();
        var payload = new OrderDeletePayload(
            snapshot.Order.Id,
            itemIds,
            _timeProvider.GetUtcNow().ToUnixTimeMilliseconds());
        await _outbox.EnqueueAsync(
            session,
            "ORDER_DELETE",
            snapshot.Order.Id.ToString(CultureInfo.InvariantCulture),
            OutboxPayloadJson.Serialize(payload),
            cancellationToken: cancellationToken).ConfigureAwait(false);
        return new OrderCommandResult(true);
    }

    /// <summary>
    /// The freshest order status an unsent outbox operation would put in place:
    /// <c>DELETED</c> for a queued delete, otherwise the latest queued transition.
    /// </summary>
    public async Task<string?> PendingStatusAsync(
        AuthSession session,
        long orderId,
        CancellationToken cancellationToken = default)
    {
        // Only operations not yet Sent count, sorted by Sequence so that the last match is the
        // most recently queued.
        OutboxOperation[] operations = (await _outbox.LoadAsync(session, cancellationToken).ConfigureAwait(false))
            .Operations
            .Where(operation => operation.Status != OutboxStatus.Sent)
            .OrderBy(operation => operation.Sequence)
            .ToArray();
        bool deleted = operations
            .Where(operation => operation.Type == "ORDER_DELETE")
            .Select(operation => OutboxPayloadJson.TryDeserialize<OrderDeletePayload>(operation.PayloadJson))
            .OfType<OrderDeletePayload>()
            .Any(payload => payload.OrderId == orderId);
        // A queued delete outranks any status transition, whatever their sequence.
        if (deleted) return "DELETED";
        // Null when no unsent status operation targets this order. For example, CONFIRMED then
        // DONE queued yields DONE.
        return operations
            .Where(operation => operation.Type == "ORDER_STATUS")
            .Select(operation => OutboxPayloadJson.TryDeserialize<OrderStatusPayload>(operation.PayloadJson))
            .OfType<OrderStatusPayload>()
            .Where(payload => payload.OrderId == orderId)
            .LastOrDefault()?.Status;
    }

    /// <summary>
    /// Shared by confirm and complete. The entity key is the order id in invariant culture, the
    /// same form DeleteAsync uses.
    /// </summary>
    private Task EnqueueStatusAsync(
        AuthSession session,
        long orderId,
        string status,
        CancellationToken cancellationToken) =>
        _outbox.EnqueueAsync(
            session,
            "ORDER_STATUS",
            orderId.ToString(CultureInfo.InvariantCulture),
            OutboxPayloadJson.Serialize(new OrderStatusPayload(
                orderId,
                status,
                _timeProvider.GetUtcNow().ToUnixTimeMilliseconds())),
            cancellationToken: cancellationToken);
}

/// <summary>Payment rows still pending: added rows and the ids of removed ones.</summary>
public sealed record PendingPayments(
    IReadOnlyList<OrderPaymentRecord> Added,
    IReadOnlySet<long> RemovedIds)
{
    /// <summary>
    /// A single shared instance with no added rows and no removed ids.
    /// </summary>
    public static PendingPayments Empty { get; } =
        new(Array.Empty<OrderPaymentRecord>(), new HashSet<long>());
}

public sealed record PaymentSubmitResult(bool Success, long? PaymentId = null, string? ErrorMessage = null);
