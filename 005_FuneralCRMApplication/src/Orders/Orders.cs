namespace FuneralCRM.Application.Orders;

using FuneralCRM.Application.Authentication;
using FuneralCRM.Domain.Orders;

/// <summary>
/// Backend reader of one order's details.
/// </summary>
public interface IOrderDetailsRemoteSource
{
    /// <summary>
    /// Takes a long order id, unlike the string ids of the Core stores.
    /// </summary>
    Task<OrderDetailsSnapshot?> DownloadAsync(AuthSession session, long orderId, CancellationToken cancellationToken);
}

/// <summary>
/// Per-user cache of order details.
/// </summary>
public interface IOrderDetailsStore
{
    /// <summary>
    /// Null means nothing cached for this user and order, reported as Missing.
    /// </summary>
    Task<OrderDetailsSnapshot?> LoadAsync(string userId, long orderId, CancellationToken cancellationToken);
    Task SaveAsync(string userId, OrderDetailsSnapshot snapshot, CancellationToken cancellationToken);
}

/// <summary>
/// Backend reader of the full orders list.
/// </summary>
public interface IOrdersRemoteSource
{
    Task<OrdersSnapshot> DownloadAsync(AuthSession session, CancellationToken cancellationToken);
}

/// <summary>
/// SQLite cache for the crate-awareness read model. It never holds the
/// filter — the list's own filter decides visibility on display.
/// </summary>
public interface IOrdersStore
{
    /// <summary>
    /// Loads only this user's rows; the display filter is applied later by the list.
    /// </summary>
    Task<OrdersSnapshot?> LoadAsync(string userId, CancellationToken cancellationToken);
    /// <summary>
    /// Replaces this user's cached snapshot.
    /// </summary>
    Task SaveAsync(string userId, OrdersSnapshot snapshot, CancellationToken cancellationToken);
}

/// <summary>
/// Order lifecycle mail for the on-site web app. Both members are
/// best-effort — the backend swallows every mail failure — so the caller
/// logs a refused send and moves on.
/// </summary>
public interface IOrderNotifier
{
    /// Order created: recipients, subject and text are the backend's
    /// create template.
    Task OrderCreatedAsync(AuthSession session,
        OrderRecord order, IReadOnlyList<OrderContactRecord> contacts,
        IReadOnlyList<OrderItemRecord> items, CancellationToken cancellationToken);

    /// Registry confirmation — the Wish-processed notice.
    Task OrderConfirmedAsync(AuthSession session,
        OrderRecord order, IReadOnlyList<OrderContactRecord> contacts,
        IReadOnlyList<OrderItemRecord> items, CancellationToken cancellationToken);

    /// Completion notice.
    Task OrderCompletedAsync(AuthSession session,
        OrderRecord order, CancellationToken cancellationToken);
}

/// <summary>
/// Where shown order details came from; Missing means neither cache nor backend had them.
/// </summary>
public enum OrderDetailsDataSource
{
    Missing,
    LocalCache,
    Remote
}

/// <summary>
/// Where the shown orders came from; Empty means no cache and no backend data.
/// </summary>
public enum OrdersDataSource
{
    Empty,
    LocalCache,
    Remote
}
