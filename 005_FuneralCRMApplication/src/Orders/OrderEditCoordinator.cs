/*
 * Edits an order that already exists. BeginAsync loads the order's starting contents into the cart
 * and builds a draft from it. SubmitAsync sends the edited draft through checkout, then moves
 * stock by the difference between those starting lines and what the cart holds now. The starting
 * state comes from the newest queued ORDER_UPLOAD payload for the order when there is one, and
 * from the server snapshot otherwise. It is recomputed on every call.
 */
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Cart;
using FuneralCRM.Application.Outbox;
using FuneralCRM.Application.Stock;
using FuneralCRM.Domain.Orders;
using FuneralCRM.Domain.Outbox;
using FuneralCRM.Domain.Security;

namespace FuneralCRM.Application.Orders;

/// <summary>
/// Starting state of an edit: stock lines to compare against, cart rows to preload, and every item
/// and contact id known for the order.
/// </summary>
public sealed record OrderEditBaseline(
    IReadOnlyList<OrderLine> Lines,
    IReadOnlyList<Domain.Cart.CartItem> CartItems,
    IReadOnlyList<long> ItemIds,
    IReadOnlyList<long> ContactIds);

public sealed record OrderEditStart(
    bool Success,
    OrderDraft? Draft = null,
    string? ErrorMessage = null);

/// <summary>Orchestrates editing an already created ORDER on Orders/* screens.</summary>
public sealed class OrderEditCoordinator(
    CheckoutCoordinator checkout,
    CartCoordinator cart,
    StockCoordinator stock,
    OutboxCoordinator outbox,
    MonotonicIdFactory ids)
{
    /// <summary>
    /// Returns a failed start without touching the cart when the role lacks UseCart.
    /// </summary>
    public async Task<OrderEditStart> BeginAsync(AuthSession session, OrderDetailsSnapshot snapshot, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session); ArgumentNullException.ThrowIfNull(snapshot);
        if (!AccessPolicy.Allows(session.Role, Permission.UseCart))
            return new(false, ErrorMessage: "Недостаточно прав для редактирования заказа.");
        var baseline = await BaselineAsync(session, snapshot, cancellationToken).ConfigureAwait(false);
        // Replaces the whole cart, so anything the user had in it before is dropped.
        await cart.ReplaceAsync(session, baseline.CartItems, cancellationToken).ConfigureAwait(false);
        var draft = OrderDraftRules.FromOrder(snapshot.Order, snapshot.Contacts);
        return new(true, draft);
    }

    public async Task<CheckoutResult> SubmitAsync(AuthSession session, OrderDraft draft, OrderDetailsSnapshot snapshot, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session); ArgumentNullException.ThrowIfNull(snapshot);
        if (!AccessPolicy.Allows(session.Role, Permission.UseCart))
            return CheckoutResult.Invalid(["Недостаточно прав для редактирования заказа."]);
        // Recomputed rather than reused from BeginAsync, so the comparison uses whatever upload is
        // queued at submit time.
        var baseline = await BaselineAsync(session, snapshot, cancellationToken).ConfigureAwait(false);
        var cartSnapshot = await cart.LoadAsync(session, cancellationToken).ConfigureAwait(false);
        var after = OrderEditRules.Lines(cartSnapshot.Items);
        var order = snapshot.Order;
        // The id lists are unions of server and queued ids, so ids present only in the queued
        // upload are still passed to checkout.
        var context = new OrderEditContext(
            order.Id, order.Status, order.CreatedAt.ToUnixTimeMilliseconds(), order.CreatedBy, order.CreatedByName,
            baseline.ItemIds, baseline.ContactIds, snapshot.Contacts);
        var result = await checkout.SubmitAsync(session, draft, context, cancellationToken).ConfigureAwait(false);
        // Stock moves only after a successful submit, and only for statuses where
        // NeedsStockReconcile allows it.
        if (!result.Success) return result;
        if (!OrderEditRules.NeedsStockReconcile(order.Status)) return result;
        // One edit id is shared by all moves of this submit, so the keys differ between products
        // and between submits.
        var editId = await ids.NextAsync(cancellationToken).ConfigureAwait(false);
        foreach (var move in OrderEditRules.Reconcile(baseline.Lines, after))
            await stock.MoveAsync(session, move.ProductId, move.Delta, "ORDER_EDIT", order.Id, OrderEditRules.EditMoveKey(order.Id, editId, move.ProductId), cancellationToken).ConfigureAwait(false);
        return result;
    }

    private async Task<OrderEditBaseline> BaselineAsync(AuthSession session, OrderDetailsSnapshot snapshot, CancellationToken cancellationToken)
    {
        var pending = await PendingUploadAsync(session, snapshot.Order.Id, cancellationToken).ConfigureAwait(false);
        var itemIds = snapshot.Items.Select(item => item.Id);
        var contactIds = snapshot.Contacts.Select(contact => contact.Id);
        if (pending is null)
        {
            return new OrderEditBaseline(
                OrderEditRules.Lines(snapshot.Items),
                snapshot.Items.Select(ToCartItem).ToArray(),
                itemIds.ToArray(), contactIds.ToArray());
        }
        // A queued line with no product id becomes product 0. Ids are merged and de-duplicated:
        // server items 1,2 plus queued 2,3 give 1,2,3.
        return new OrderEditBaseline(
            pending.Items.Select(item => new OrderLine(item.ProductId ?? 0, item.Qty)).ToArray(),
            pending.Items.Select(ToCartItem).ToArray(),
            itemIds.Concat(pending.Items.Select(item => item.Id)).Distinct().ToArray(),
            contactIds.Concat(pending.Contacts.Select(contact => contact.Id)).Distinct().ToArray());
    }

    /// <summary>
    /// A positive product id is kept. Otherwise the negated item id is used, so item 17 with no
    /// product becomes -17 and stays distinct from real products.
    /// </summary>
    private static Domain.Cart.CartItem ToCartItem(OrderItemRecord item) => new(
        item.ProductId > 0 ? item.ProductId : -item.Id,
        item.Name, item.UnitPrice, item.Unit ?? string.Empty, item.CoverUri ?? string.Empty, item.Quantity, item.Note ?? string.Empty, 0);

    /// <summary>
    /// Null, zero or negative ProductId falls back to -Id the same way, and a null name becomes
    /// empty.
    /// </summary>
    private static Domain.Cart.CartItem ToCartItem(OrderItemPayload item) => new(
        item.ProductId is > 0 ? item.ProductId.Value : -item.Id,
        item.Name ?? string.Empty, item.UnitPrice, item.Unit, item.CoverUrl, item.Qty, item.Note, 0);

    /// <summary>
    /// Takes operations not yet Sent, of type ORDER_UPLOAD, in Sequence order, and drops payloads
    /// that fail to deserialize. It returns the last one for this order, or null if none match.
    /// </summary>
    private async Task<OrderUploadPayload?> PendingUploadAsync(AuthSession session, long orderId, CancellationToken cancellationToken)
    {
        var queue = await outbox.LoadAsync(session, cancellationToken).ConfigureAwait(false);
        return queue.Operations.Where(operation => operation.Status != OutboxStatus.Sent)
            .Where(operation => operation.Type == "ORDER_UPLOAD")
            .OrderBy(operation => operation.Sequence)
            .Select(operation => OutboxPayloadJson.TryDeserialize<OrderUploadPayload>(operation.PayloadJson))
            .OfType<OrderUploadPayload>()
            .LastOrDefault(payload => payload.OrderId == orderId);
    }
}
