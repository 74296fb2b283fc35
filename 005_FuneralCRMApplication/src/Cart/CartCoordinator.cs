using FuneralCRM.Application.Authentication;
using FuneralCRM.Domain.Cart;
using FuneralCRM.Domain.Catalog;

namespace FuneralCRM.Application.Cart;

/// <summary>
/// The signed-in account's cart: every change loads the stored cart, applies one rule and saves the
/// whole snapshot back, one change at a time.
/// </summary>
public sealed class CartCoordinator(ICartStore store, TimeProvider? timeProvider = null)
{
    private readonly TimeProvider clock = timeProvider ?? TimeProvider.System;
    private readonly SemaphoreSlim gate = new(1, 1);

    public async Task<CartSnapshot> LoadAsync(AuthSession session, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        return await store.LoadAsync(session.UserId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Adds one of the product (or one more), with the products its auto-add links bring along in
    /// their quantities. A note replaces the stored one only when it is given.
    /// </summary>
    public Task<CartSnapshot> AddOrIncrementAsync(
        AuthSession session,
        CatalogProduct product,
        string? note,
        IReadOnlyList<CatalogAutoAddLink> autoAdd,
        IReadOnlyList<CatalogProduct> products,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(product);
        return MutateAsync(session, (items, now) =>
        {
            Add(items, product, 1, note, now);
            foreach (var link in autoAdd.Where(link => link.HostProductId == product.Id && link.Quantity > 0))
            {
                if (products.FirstOrDefault(candidate => candidate.Id == link.ChildProductId) is { RestockBlocked: false } child)
                    Add(items, child, link.Quantity, null, now);
            }
        }, cancellationToken);
    }

    public Task<CartSnapshot> IncrementByAsync(AuthSession session, long productId, double amount, CancellationToken cancellationToken = default)
        => MutateAsync(session, (items, now) =>
        {
            if (!CartRules.IsValidQuantity(amount)) return;
            Change(items, productId, item => item with { Quantity = CartRules.Clamp(item.Quantity + amount), UpdatedAt = now });
        }, cancellationToken);

    /// <summary>One less; the line goes when nothing is left of it.</summary>
    public Task<CartSnapshot> DecrementAsync(AuthSession session, long productId, CancellationToken cancellationToken = default)
        => MutateAsync(session, (items, now) =>
        {
            var index = items.FindIndex(item => item.ProductId == productId);
            if (index < 0) return;
            var quantity = CartRules.Clamp(items[index].Quantity - 1);
            if (quantity <= 0) items.RemoveAt(index);
            else items[index] = items[index] with { Quantity = quantity, UpdatedAt = now };
        }, cancellationToken);

    public Task<CartSnapshot> RemoveAsync(AuthSession session, long productId, CancellationToken cancellationToken = default)
        => MutateAsync(session, (items, _) => items.RemoveAll(item => item.ProductId == productId), cancellationToken);

    public Task<CartSnapshot> UpdateNoteAsync(AuthSession session, long productId, string? note, CancellationToken cancellationToken = default)
        => MutateAsync(session, (items, _) =>
            Change(items, productId, item => item with { Note = (note ?? string.Empty).Trim() }), cancellationToken);

    /// <summary>Puts the given lines in place of the whole cart.</summary>
    public Task<CartSnapshot> ReplaceAsync(AuthSession session, IReadOnlyList<CartItem> items, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(items);
        return MutateAsync(session, (current, _) =>
        {
            current.Clear();
            current.AddRange(items);
        }, cancellationToken);
    }

    public Task<CartSnapshot> ClearAsync(AuthSession session, CancellationToken cancellationToken = default)
        => MutateAsync(session, (items, _) => items.Clear(), cancellationToken);

    private static void Add(List<CartItem> items, CatalogProduct product, double quantity, string? note, long now)
    {
        var index = items.FindIndex(item => item.ProductId == product.Id);
        if (index < 0)
        {
            items.Add(new CartItem(product.Id, product.Name, product.UnitPrice, product.Unit, product.CoverUrl ?? string.Empty,
                CartRules.Clamp(quantity), (note ?? string.Empty).Trim(), now));
            return;
        }

        var existing = items[index];
        items[index] = existing with
        {
            Quantity = CartRules.Clamp(existing.Quantity + quantity),
            Note = note is null ? existing.Note : note.Trim(),
            UpdatedAt = now,
        };
    }

    private static void Change(List<CartItem> items, long productId, Func<CartItem, CartItem> change)
    {
        var index = items.FindIndex(item => item.ProductId == productId);
        if (index >= 0) items[index] = change(items[index]);
    }

    private async Task<CartSnapshot> MutateAsync(AuthSession session, Action<List<CartItem>, long> change, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var items = (await store.LoadAsync(session.UserId, cancellationToken).ConfigureAwait(false)).Items.ToList();
            change(items, clock.GetUtcNow().ToUnixTimeMilliseconds());
            var next = new CartSnapshot(items);
            await store.SaveAsync(session.UserId, next, cancellationToken).ConfigureAwait(false);
            return next;
        }
        finally
        {
            gate.Release();
        }
    }
}
