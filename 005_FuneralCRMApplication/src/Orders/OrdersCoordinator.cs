/*
 * Supplies data for the Orders screen. It loads from the server first and saves that result to the
 * local cache. On an HTTP error, timeout or task cancellation it falls back to the cache. Either
 * way, uploads still queued in the outbox are laid over the list, plus an optional preview row
 * built from a checkout draft. The result also reports which source was used and a message for the
 * user.
 */
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Outbox;
using FuneralCRM.Domain.Orders;
using FuneralCRM.Domain.Security;

namespace FuneralCRM.Application.Orders;

/// <summary>
/// ErrorMessage also carries the offline notice, so a non-null message does not always mean no
/// data.
/// </summary>
public sealed record OrdersLoadResult(OrdersSnapshot Snapshot, OrdersDataSource Source, string? ErrorMessage = null);

/// <summary>Remote-first Orders screen data, cached locally when the server is unreachable.</summary>
public sealed class OrdersCoordinator(OrdersRemoteGateway remote, OrdersCache cache, OutboxCoordinator? outbox = null)
{
    public async Task<OrdersLoadResult> LoadAsync(AuthSession session, CancellationToken cancellationToken = default, CheckoutDraft? draft = null)
    {
        ArgumentNullException.ThrowIfNull(session);
        // A role without OrdersRead gets an empty snapshot with no message.
        if (!AccessPolicy.Allows(session.Role, Permission.OrdersRead))
            return new(OrdersSnapshot.Empty, OrdersDataSource.Empty);
        // The cache is saved before the overlay, so it stores only server data.
        try
        { var snapshot = await remote.LoadAsync(session, cancellationToken).ConfigureAwait(false); await cache.SaveAsync(session, snapshot, cancellationToken).ConfigureAwait(false); return new(await OverlaidAsync(session, snapshot, draft, cancellationToken).ConfigureAwait(false), OrdersDataSource.Remote); }
        catch (Exception exception) when (exception is HttpRequestException or TimeoutException or TaskCanceledException) { var snapshot = await cache.TryLoadAsync(session, cancellationToken).ConfigureAwait(false); return snapshot is null ? new(OrdersSnapshot.Empty, OrdersDataSource.Empty, "Нет связи и нет сохранённых заказов.") : new(await OverlaidAsync(session, snapshot, draft, cancellationToken).ConfigureAwait(false), OrdersDataSource.LocalCache, "Офлайн: показаны сохранённые заказы."); }
    }

    private async Task<OrdersSnapshot> OverlaidAsync(AuthSession session, OrdersSnapshot snapshot, CheckoutDraft? draft, CancellationToken cancellationToken)
    {
        var localCreatedOrders = await PendingUploadedOrdersAsync(session, cancellationToken).ConfigureAwait(false);
        // Queued orders go first. Server orders with the same id are dropped, so the queued
        // version wins.
        var orders = localCreatedOrders.Concat(snapshot.Orders.Where(order => localCreatedOrders.All(item => item.Id != order.Id))).ToArray();
        if (draft is null) return snapshot with { Orders = orders };
        // The preview takes the next legacy id after the highest non-negative one: ids 5, -1, 12
        // give 13, and an empty list gives 1 through DefaultIfEmpty.
        var payload = CheckoutCoordinator.Payload(session, draft, orders.Select(order => Math.Max(order.LegacyId, 0)).DefaultIfEmpty().Max() + 1, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), 1, 1);
        // The preview row has id 0. The creator name falls back from FullName to UserName to the
        // user id as text.
        var row = new OrderRecord(0, session.OrganizationId, session.PointId, payload.LegacyId, payload.Number, payload.Status, payload.ServiceDateTime, payload.FuneralAt, payload.DeceasedLastName, payload.DeceasedFirstName, payload.DeceasedMiddleName, payload.Religion, payload.BuriedDistance, payload.OrderType, payload.DeceasedDob, payload.DeceasedDod, payload.WhoTookLeftover, payload.DocLeftover, payload.Note, payload.CreatedAt, session.UserId ?? 0, session.FullName ?? session.UserName ?? session.UserId?.ToString(), payload.UpdatedAt, 0, payload.Version, payload.DeliveryType, true, true, payload.ItemsTotal, payload.FuneralTotal);
        // Preview items get order id 0 and positions counted from 1.
        var items = payload.Items.Select((item, index) => new OrderItemRecord(0, 0, index + 1, item.Id, item.ProductId, item.Name, item.Unit, item.Qty, item.UnitPrice, item.LineTotal, item.CoverUrl, item.Note, ParentItemId: item.ParentItemId)).ToArray();
        // The draft's order, items and contacts are each placed before the existing ones.
        return new OrdersSnapshot(new[] { row }.Concat(orders).ToArray(), items.Concat(snapshot.Items).ToArray(), payload.Contacts.Select(contact => new OrderContactRecord(0, 0, contact.LegacyId, contact.Surname, contact.Name, contact.MiddleName, contact.PhoneMobile, contact.Email, contact.Address, contact.Details, contact.Relation, contact.RelationDescription, contact.Important, contact.ShowOrder, contact.BirthDate)).Concat(snapshot.Contacts).ToArray());
    }

    private async Task<IReadOnlyList<OrderRecord>> PendingUploadedOrdersAsync(AuthSession session, CancellationToken cancellationToken)
    {
        // Without an outbox, nothing is laid over the list.
        if (outbox is null) return [];
        var queue = await outbox.LoadAsync(session, cancellationToken).ConfigureAwait(false);
        var result = new List<OrderRecord>();
        // Keeps every OrderUpload operation not yet Done, including failed ones, in Sequence
        // order.
        foreach (var operation in queue.Operations.Where(operation => operation.Status != OutboxStatus.Done && operation.Type == OutboxOperationTypes.OrderUpload).OrderBy(operation => operation.Sequence)) {
            // Payloads that fail to deserialize are skipped, not reported.
            var payload = OutboxPayloadJson.TryDeserialize<OrderUploadPayload>(operation.PayloadJson); if (payload is null) continue;
            // Unlike the preview row in OverlaidAsync, the second of the two trailing flags is
            // false here.
            result.Add(new(payload.OrderId, session.OrganizationId, session.PointId, payload.LegacyId, payload.Number, payload.Status, payload.ServiceDateTime, payload.FuneralAt, payload.DeceasedLastName, payload.DeceasedFirstName, payload.DeceasedMiddleName, payload.Religion, payload.BuriedDistance, payload.OrderType, payload.DeceasedDob, payload.DeceasedDod, payload.WhoTookLeftover, payload.DocLeftover, payload.Note, payload.CreatedAt, session.UserId ?? 0, session.FullName ?? session.UserName ?? session.UserId?.ToString(), payload.UpdatedAt, 0, payload.Version, payload.DeliveryType, true, false, payload.ItemsTotal, payload.FuneralTotal));
        }
        return result;
    }
}
