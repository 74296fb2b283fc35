using System.Globalization;
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Outbox;
using FuneralCRM.Domain.Orders;
using FuneralCRM.Domain.Outbox;
using FuneralCRM.Domain.Security;

namespace FuneralCRM.Application.Orders;

/// <summary>Payments taken for an order, queued in the outbox and shown as pending until sent.</summary>
public sealed class PaymentsCoordinator(OutboxCoordinator outbox, MonotonicIdFactory ids, TimeProvider? timeProvider = null)
{
    private readonly TimeProvider clock = timeProvider ?? TimeProvider.System;

    /// <summary>The order's payments added and removed in the queue and not sent yet.</summary>
    public async Task<PendingPayments> PendingAsync(AuthSession session, long orderId, CancellationToken cancellationToken = default)
    {
        var added = new Dictionary<long, OrderPaymentRecord>();
        var removed = new HashSet<long>();
        var operations = (await outbox.LoadAsync(session, cancellationToken).ConfigureAwait(false)).Operations;
        foreach (var operation in operations.Where(operation => operation.Status != OutboxStatus.Sent).OrderBy(operation => operation.Sequence))
        {
            if (operation.Type == OutboxTypes.PaymentUpload
                && OutboxPayloadJson.TryDeserialize<PaymentUploadPayload>(operation.PayloadJson) is { } upload && upload.OrderId == orderId)
            {
                added[upload.PaymentId] = new OrderPaymentRecord(upload.PaymentId, upload.OrderId, upload.Amount, upload.Type, upload.Note,
                    DateTimeOffset.FromUnixTimeMilliseconds(upload.CreatedAt));
                removed.Remove(upload.PaymentId);
            }
            else if (operation.Type == OutboxTypes.PaymentDelete
                && OutboxPayloadJson.TryDeserialize<PaymentDeletePayload>(operation.PayloadJson) is { } delete && delete.OrderId == orderId)
            {
                added.Remove(delete.PaymentId);
                removed.Add(delete.PaymentId);
            }
        }
        return new PendingPayments(added.Values.ToArray(), removed);
    }

    /// <summary>Takes a payment: the amount as typed in roubles, the method, an optional note.</summary>
    public async Task<PaymentSubmitResult> AddAsync(AuthSession session, long orderId, string? amountText, string? method, string? note, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        if (!AccessPolicy.Allows(session.Role, Permission.AddPayment))
            return new PaymentSubmitResult(false, ErrorMessage: "Недостаточно прав для приёма оплаты.");
        if (PaymentRules.ParseAmount(amountText) is not { } amount)
            return new PaymentSubmitResult(false, ErrorMessage: "Введите сумму оплаты в рублях.");
        var id = await ids.NextAsync(cancellationToken).ConfigureAwait(false);
        var payload = new PaymentUploadPayload(id, orderId, amount, PaymentRules.NormalizeType(method), PaymentRules.NormalizeNote(note) ?? string.Empty,
            clock.GetUtcNow().ToUnixTimeMilliseconds());
        await outbox.EnqueueAsync(session, OutboxTypes.PaymentUpload, Key(id), OutboxPayloadJson.Serialize(payload), cancellationToken: cancellationToken).ConfigureAwait(false);
        return new PaymentSubmitResult(true, id);
    }

    public async Task<OrderCommandResult> DeleteAsync(AuthSession session, long paymentId, long orderId, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        if (!AccessPolicy.Allows(session.Role, Permission.DeletePayment))
            return new OrderCommandResult(false, "Недостаточно прав для удаления оплаты.");
        var payload = new PaymentDeletePayload(paymentId, orderId, clock.GetUtcNow().ToUnixTimeMilliseconds());
        await outbox.EnqueueAsync(session, OutboxTypes.PaymentDelete, Key(paymentId), OutboxPayloadJson.Serialize(payload), cancellationToken: cancellationToken).ConfigureAwait(false);
        return new OrderCommandResult(true);
    }

    private static string Key(long id) => id.ToString(CultureInfo.InvariantCulture);
}
