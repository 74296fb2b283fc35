using System.Globalization;
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Cart;
using FuneralCRM.Application.Catalog;
using FuneralCRM.Application.Outbox;
using FuneralCRM.Application.Tasks;
using FuneralCRM.Domain.Cart;
using FuneralCRM.Domain.Catalog;
using FuneralCRM.Domain.Orders;
using FuneralCRM.Domain.Outbox;
using FuneralCRM.Domain.Security;
using FuneralCRM.Domain.Tasks;

namespace FuneralCRM.Application.Orders;

/// <summary>
/// The order being edited as the edit began: its id, status, creation, and the item and contact
/// ids it had, so the rows the edit drops are removed on the server.
/// </summary>
public sealed record OrderEditContext(
    long OrderId,
    string? Status,
    long CreatedAt,
    string? CreatedBy,
    string? CreatedByName,
    IReadOnlyList<long> ItemIds,
    IReadOnlyList<long> ContactIds,
    IReadOnlyList<OrderContactRecord> Contacts);

/// <summary>A submitted order: its id, or the reasons it was not accepted.</summary>
public sealed record CheckoutResult(bool Success, long OrderId, IReadOnlyList<string> Errors)
{
    public static CheckoutResult Invalid(IReadOnlyList<string> errors) => new(false, 0, errors);
}

/// <summary>
/// Turns the cart and the checkout form into an order: checked, queued in the outbox as one upload
/// (order, items, contacts), with the products' automatic tasks, a notice to the team, and the cart
/// emptied. An edit re-uploads the order under its id and drops the rows it no longer has.
/// </summary>
public sealed class CheckoutCoordinator(
    OutboxCoordinator outbox,
    CartCoordinator cart,
    MonotonicIdFactory ids,
    IOrderNotifier? notifier = null,
    CatalogCoordinator? catalog = null,
    TasksCoordinator? tasks = null,
    TimeProvider? timeProvider = null)
{
    public const string NewStatus = "NEW";
    private readonly TimeProvider clock = timeProvider ?? TimeProvider.System;

    public async Task<CheckoutResult> SubmitAsync(AuthSession session, OrderDraft draft, OrderEditContext? context, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(draft);
        if (!AccessPolicy.Allows(session.Role, Permission.UseCart))
            return CheckoutResult.Invalid(["Недостаточно прав для оформления заказа."]);
        var items = (await cart.LoadAsync(session, cancellationToken).ConfigureAwait(false)).Items;
        var validation = OrderDraftRules.Validate(draft, items);
        if (!validation.IsValid) return CheckoutResult.Invalid(validation.Errors);

        var now = clock.GetUtcNow();
        var orderId = context?.OrderId ?? await ids.NextAsync(cancellationToken).ConfigureAwait(false);
        var order = OrderDraftRules.ToRecord(draft, orderId, OrderDraftRules.TotalPrice(items), context?.Status ?? NewStatus) with
        {
            CreatedAt = context is null ? now : DateTimeOffset.FromUnixTimeMilliseconds(context.CreatedAt),
            UpdatedAt = now,
            CreatedBy = context is null ? session.UserId : context.CreatedBy,
            CreatedByName = context is null ? session.DisplayName ?? session.Email : context.CreatedByName,
        };

        var products = catalog is null
            ? new Dictionary<long, CatalogProduct>()
            : (await catalog.LoadAsync(session, cancellationToken).ConfigureAwait(false)).Snapshot.Products.ToDictionary(product => product.Id);
        var itemIds = await ids.NextBlockAsync(items.Count, cancellationToken).ConfigureAwait(false);
        var itemRecords = items.Select((item, index) => new OrderItemRecord(
            itemIds + index, orderId, item.ProductId > 0 ? item.ProductId : 0, item.Name, item.UnitPrice,
            products.TryGetValue(item.ProductId, out var product) ? product.CostPrice : 0,
            item.Quantity, item.Unit, item.CoverUrl, item.Note)).ToArray();
        var contacts = OrderDraftRules.ResolveContacts(draft);
        var contactIds = await ids.NextBlockAsync(Math.Max(1, contacts.Count), cancellationToken).ConfigureAwait(false);
        // In an edit, a contact still there (same name and phone) keeps its id, so its stored phone stays with it.
        var earlier = context?.Contacts.ToList() ?? [];
        var contactRecords = contacts.Select((contact, index) =>
        {
            var kept = earlier.FirstOrDefault(old => old.Name == (contact.Name ?? string.Empty) && old.Phone == (contact.Phone ?? string.Empty));
            if (kept is not null) earlier.Remove(kept);
            return new OrderContactRecord(kept?.Id ?? contactIds + index, orderId, contact.Name ?? string.Empty, contact.Phone ?? string.Empty, contact.Relation);
        }).ToArray();

        var payload = new OrderUploadPayload(
            orderId,
            Fields(order, context is not null),
            itemRecords.Select(item => new OrderItemPayload(item.Id, orderId, item.ProductId > 0 ? item.ProductId : null, item.Name, item.UnitPrice,
                item.UnitCost, item.Quantity, item.Unit ?? string.Empty, item.CoverUri ?? string.Empty, item.Note ?? string.Empty)).ToArray(),
            contactRecords.Select(contact => new OrderContactPayload(contact.Id, orderId, contact.Name, contact.Phone, contact.Relation ?? string.Empty, string.Empty)).ToArray(),
            context?.ItemIds ?? [],
            context?.ContactIds.Except(contactRecords.Select(contact => contact.Id)).ToArray() ?? [],
            order.ClientPhone);
        await outbox.EnqueueAsync(session, OutboxTypes.OrderUpload, orderId.ToString(CultureInfo.InvariantCulture),
            OutboxPayloadJson.Serialize(payload), cancellationToken: cancellationToken).ConfigureAwait(false);

        if (context is null)
        {
            if (tasks is not null) await QueueAutoTasksAsync(session, orderId, items, products, now, order.FarewellAt, cancellationToken).ConfigureAwait(false);
            if (notifier is not null)
            {
                // The order is queued already; a notice that cannot be queued does not undo it.
                try
                {
                    await notifier.OrderCreatedAsync(session, order, contactRecords, itemRecords, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
                {
                }
            }
        }
        await cart.ClearAsync(session, cancellationToken).ConfigureAwait(false);
        return new CheckoutResult(true, orderId, []);
    }

    /// <summary>One task per ordered product that asks for one, due when the ceremony is.</summary>
    private async Task QueueAutoTasksAsync(
        AuthSession session, long orderId, IReadOnlyList<CartItem> items, IReadOnlyDictionary<long, CatalogProduct> products,
        DateTimeOffset now, DateTimeOffset? dueAt, CancellationToken cancellationToken)
    {
        foreach (var item in items)
        {
            if (!products.TryGetValue(item.ProductId, out var product) || !product.AutoTaskEnabled) continue;
            var title = string.IsNullOrWhiteSpace(product.AutoTaskText) ? product.Name : product.AutoTaskText.Trim();
            await tasks!.SaveAsync(session, new TaskRecord(0, orderId, "CUSTOM", TaskStatuses.New, title,
                DueAt: dueAt, ReminderMinutes: product.AutoTaskReminderMinutes, CreatedBy: session.UserId, CreatedAt: now), cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The order document's fields: the set values under their stored names; times in Unix milliseconds.
    /// An edit also sends blank texts, as empty ones, and emptied times, as nulls, so a field the user
    /// cleared is cleared on the server.
    /// </summary>
    private static IReadOnlyDictionary<string, OutboxFieldValue> Fields(OrderRecord order, bool editing)
    {
        var fields = new Dictionary<string, OutboxFieldValue>(StringComparer.Ordinal);
        void Text(string key, string? value) { if (!string.IsNullOrWhiteSpace(value) || editing) fields[key] = new OutboxFieldValue.Text(value?.Trim() ?? string.Empty); }
        void Time(string key, DateTimeOffset? value) { if (value is { } moment) fields[key] = new OutboxFieldValue.Integer(moment.ToUnixTimeMilliseconds()); else if (editing) fields[key] = new OutboxFieldValue.Null(); }
        void Number(string key, double? value) { if (value is { } number) fields[key] = new OutboxFieldValue.Number(number); }
        void Flag(string key, bool? value) { if (value is { } flag) fields[key] = new OutboxFieldValue.Flag(flag); }

        Text("clientName", order.ClientName);
        Text("address", order.Address);
        Text("comment", order.Comment);
        Text("clientPassportSeries", order.ClientPassportSeries);
        fields["totalPrice"] = new OutboxFieldValue.Integer(order.TotalPrice);
        Text("status", order.Status);
        Time("createdAt", order.CreatedAt);
        Text("createdBy", order.CreatedBy);
        Text("createdByName", order.CreatedByName);
        Text("deceasedName", order.DeceasedName);
        Time("deceasedBirth", order.DeceasedBirth);
        Time("deceasedDeath", order.DeceasedDeath);
        Text("cemetery", order.Cemetery);
        Text("gravePlot", order.GravePlot);
        Text("graveRow", order.GraveRow);
        Text("gravePlace", order.GravePlace);
        Number("graveLat", order.GraveLat);
        Number("graveLon", order.GraveLon);
        Time("farewellAt", order.FarewellAt);
        Text("apartment", order.Apartment);
        Text("priestName", order.PriestName);
        Flag("priestRequired", order.PriestRequired);
        Text("wishes", order.Wishes);
        Text("farewellAddress", order.FarewellAddress);
        Text("morgue", order.Morgue);
        Text("coffinSizeText", order.CoffinSizeText);
        Text("guideName", order.GuideName);
        Text("guidePhone", order.GuidePhone);
        Text("pickupAddress", order.PickupAddress);
        Text("routeText", order.RouteText);
        Text("orderType", order.OrderType);
        Text("graveType", order.GraveType);
        Flag("hallNeeded", order.HallNeeded);
        Text("hallName", order.HallName);
        Time("hallTime", order.HallTime);
        Time("crematoriumTime", order.CrematoriumTime);
        Time("crematoriumTimeEnd", order.CrematoriumTimeEnd);
        return fields;
    }
}
