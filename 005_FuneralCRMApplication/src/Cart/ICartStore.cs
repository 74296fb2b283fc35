using FuneralCRM.Domain.Cart;

namespace FuneralCRM.Application.Cart;

/// <summary>
/// Cart boundary. The Android implementation holds a synchronous
/// Room/SQLite lock, so the page must await this on a background queue.
/// </summary>
public interface ICartStore
{
    /// <summary>
    /// Scoped by userId so that carts from different accounts on one device do not mix.
    /// </summary>
    Task<CartSnapshot> LoadAsync(string userId, CancellationToken cancellationToken);

    /// <summary>
    /// Saves the whole snapshot, replacing the stored cart.
    /// </summary>
    Task SaveAsync(string userId, CartSnapshot snapshot, CancellationToken cancellationToken);
}
