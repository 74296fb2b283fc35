/*
 * Loads and saves each account's cart through LocalFiles, in a file named from the hashed user id
 * plus .cart.json.
 */
using FuneralCRM.Application.Cart;
using FuneralCRM.Domain.Cart;

namespace FuneralCRM.Persistence.Cart;

/// <summary>One JSON file per account under the folder, written whole and atomically.</summary>
public sealed class JsonCartStore(string root) : ICartStore
{
    /// <summary>
    /// A missing file, or JSON that fails to parse, gives an empty cart, never null.
    /// </summary>
    public async Task<CartSnapshot> LoadAsync(string userId, CancellationToken cancellationToken)
        => await LocalFiles.ReadJsonAsync<CartSnapshot>(LocalFiles.UserFile(root, userId, ".cart.json"), cancellationToken).ConfigureAwait(false)
           ?? new CartSnapshot([]);

    public Task SaveAsync(string userId, CartSnapshot snapshot, CancellationToken cancellationToken)
        => LocalFiles.WriteJsonAsync(LocalFiles.UserFile(root, userId, ".cart.json"), snapshot, cancellationToken);
}
