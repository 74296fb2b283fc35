/*
 * Keeps each account's sold report items as a JSON array, in a file named from the hashed user id
 * plus .sold-items.json.
 */
using FuneralCRM.Application.Dashboard;
using FuneralCRM.Domain.Dashboard;

namespace FuneralCRM.Persistence.Dashboard;

/// <summary>Each account's last sold items of the reports as one JSON file, written whole.</summary>
public sealed class JsonOrderItemsStore(string root) : IOrderItemsStore
{
    /// <summary>
    /// The items are read back as an array, and a missing or unparsable file yields an empty list.
    /// </summary>
    public async Task<IReadOnlyList<SoldItem>> LoadAsync(string userId, CancellationToken cancellationToken)
        => await LocalFiles.ReadJsonAsync<SoldItem[]>(LocalFiles.UserFile(root, userId, ".sold-items.json"), cancellationToken).ConfigureAwait(false)
           ?? [];

    /// <summary>
    /// Any list is written whole, replacing the previous file through a .tmp rename.
    /// </summary>
    public Task SaveAsync(string userId, IReadOnlyList<SoldItem> items, CancellationToken cancellationToken)
        => LocalFiles.WriteJsonAsync(LocalFiles.UserFile(root, userId, ".sold-items.json"), items, cancellationToken);
}
