/*
 * Caches orders for each account: the list goes in one file, and each opened order goes in its own
 * file. All are named from the hashed user id through LocalFiles and replaced atomically.
 */
using System.Globalization;
using FuneralCRM.Application.Orders;
using FuneralCRM.Domain.Orders;

namespace FuneralCRM.Persistence.Orders;

/// <summary>Each account's last orders list as one JSON file; null when none is kept.</summary>
public sealed class JsonOrdersStore(string root) : IOrdersStore
{
    /// <summary>
    /// Returns null rather than an empty snapshot when no file is kept or it fails to parse.
    /// </summary>
    public Task<OrdersSnapshot?> LoadAsync(string userId, CancellationToken cancellationToken)
        => LocalFiles.ReadJsonAsync<OrdersSnapshot>(LocalFiles.UserFile(root, userId, ".orders.json"), cancellationToken);

    public Task SaveAsync(string userId, OrdersSnapshot snapshot, CancellationToken cancellationToken)
        => LocalFiles.WriteJsonAsync(LocalFiles.UserFile(root, userId, ".orders.json"), snapshot, cancellationToken);
}

/// <summary>Each account's last copy of every opened order, one JSON file per order.</summary>
public sealed class JsonOrderDetailsStore(string root) : IOrderDetailsStore
{
    public Task<OrderDetailsSnapshot?> LoadAsync(string userId, long orderId, CancellationToken cancellationToken)
        => LocalFiles.ReadJsonAsync<OrderDetailsSnapshot>(PathOf(userId, orderId), cancellationToken);

    /// <summary>
    /// The file is chosen from the snapshot's own Order.Id, so the caller passes no separate id.
    /// </summary>
    public Task SaveAsync(string userId, OrderDetailsSnapshot snapshot, CancellationToken cancellationToken)
        => LocalFiles.WriteJsonAsync(PathOf(userId, snapshot.Order.Id), snapshot, cancellationToken);

    /// <summary>
    /// For order 42, this gives root/&lt;first 32 lowercase hex of the user id's
    /// SHA-256&gt;.order-42.json; the number is formatted with the invariant culture.
    /// </summary>
    private string PathOf(string userId, long orderId)
        => LocalFiles.UserFile(root, userId, ".order-" + orderId.ToString(CultureInfo.InvariantCulture) + ".json");
}
