using FuneralCRM.Application.Cemeteries;
using FuneralCRM.Domain.Cemeteries;

namespace FuneralCRM.Persistence.Cemeteries;

/// <summary>Each account's last cemeteries list as one JSON file; an empty list when none is kept.</summary>
public sealed class JsonCemeteriesStore(string root) : ICemeteriesStore
{
    public async Task<CemeteriesSnapshot> LoadAsync(string userId, CancellationToken cancellationToken)
        => await LocalFiles.ReadJsonAsync<CemeteriesSnapshot>(LocalFiles.UserFile(root, userId, ".cemeteries.json"), cancellationToken).ConfigureAwait(false)
           ?? new CemeteriesSnapshot([], default);

    public Task SaveAsync(string userId, CemeteriesSnapshot snapshot, CancellationToken cancellationToken)
        => LocalFiles.WriteJsonAsync(LocalFiles.UserFile(root, userId, ".cemeteries.json"), snapshot, cancellationToken);
}
