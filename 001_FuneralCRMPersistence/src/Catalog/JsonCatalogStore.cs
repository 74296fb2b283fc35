using FuneralCRM.Application.Catalog;
using FuneralCRM.Domain.Catalog;

namespace FuneralCRM.Persistence.Catalog;

/// <summary>Each account's last catalog as one JSON file, written whole; an empty catalog when none is kept.</summary>
public sealed class JsonCatalogStore(string root) : ICatalogStore
{
    public async Task<CatalogSnapshot> LoadAsync(string userId, CancellationToken cancellationToken)
        => await LocalFiles.ReadJsonAsync<CatalogSnapshot>(LocalFiles.UserFile(root, userId, ".catalog.json"), cancellationToken).ConfigureAwait(false)
           ?? new CatalogSnapshot([], [], [], [], false, false, default);

    public Task SaveAsync(string userId, CatalogSnapshot snapshot, CancellationToken cancellationToken)
        => LocalFiles.WriteJsonAsync(LocalFiles.UserFile(root, userId, ".catalog.json"), snapshot, cancellationToken);
}
