using FuneralCRM.Application.Dispatch;
using FuneralCRM.Domain.Dispatch;

namespace FuneralCRM.Persistence.Dispatch;

/// <summary>Each account's last dispatch requests as one JSON file; an empty list when none is kept.</summary>
public sealed class JsonRequestsStore(string root) : IRequestsStore
{
    public async Task<RequestsSnapshot> LoadAsync(string userId, CancellationToken cancellationToken)
        => await LocalFiles.ReadJsonAsync<RequestsSnapshot>(LocalFiles.UserFile(root, userId, ".requests.json"), cancellationToken).ConfigureAwait(false)
           ?? new RequestsSnapshot([], default);

    public Task SaveAsync(string userId, RequestsSnapshot snapshot, CancellationToken cancellationToken)
        => LocalFiles.WriteJsonAsync(LocalFiles.UserFile(root, userId, ".requests.json"), snapshot, cancellationToken);
}
