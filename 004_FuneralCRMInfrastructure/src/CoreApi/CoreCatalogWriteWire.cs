using System.Text.Json;
using FuneralCRM.Application.CoreApi;

namespace FuneralCRM.Infrastructure.CoreApi;

public sealed partial class CoreCatalogWriteWire : ICoreCatalogWire
{
    private readonly CoreApiClient api;
    public CoreCatalogWriteWire(CoreApiClient api){this.api=api;}
    /// <summary>
    /// Writes are validated with the same check used for reads.
    /// </summary>
    public Task ValidateAsync(CoreSnapshot snapshot,CancellationToken ct)=>api.ValidateReadAuthorityAsync(snapshot,ct);
    /// <summary>
    /// The recovery value is passed through unchanged to the catalog request.
    /// </summary>
    public Task<JsonElement> SendAsync(CoreSnapshot snapshot,CoreCatalogStoredCommand command,string? recovery,CancellationToken ct)
        =>api.RequestCatalogAsync(command,snapshot,recovery,ct);
}
