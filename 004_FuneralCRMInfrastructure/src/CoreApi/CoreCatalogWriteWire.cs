/*
 * Sends catalog commands and reads single catalog records for the core API. Validation and sending
 * go straight to CoreApiClient. A read builds the record path from the family, binds the record to
 * the snapshot's data scope, generation and cache stamp, then hands it to
 * CoreCatalogWriteSchema.Import.
 */
using System.Text.Json;
using FuneralCRM.Application.CoreApi;

namespace FuneralCRM.Infrastructure.CoreApi;

public sealed partial class CoreCatalogWriteWire : ICoreCatalogWire
{
    private readonly CoreApiClient api;
    public CoreCatalogWriteWire(CoreApiClient api){this.api=api;}
    public Task ValidateAsync(CoreSnapshot snapshot,CancellationToken ct)=>api.ValidateReadAuthorityAsync(snapshot,ct);
    public Task<JsonElement> SendAsync(CoreSnapshot snapshot,CoreCatalogStoredCommand command,string? recovery,CancellationToken ct)
        =>api.RequestCatalogAsync(command,snapshot,recovery,ct);
}

public sealed partial class CoreCatalogWriteWire
{
    /// <summary>
    /// Reads one catalog record and binds it to the snapshot it was read under; a record the
    /// server does not have reads as null.
    /// </summary>
    public async Task<CoreCatalogBasis?> ReadAsync(CoreSnapshot snapshot, CoreCatalogFamily family, string id, CancellationToken ct)
    {
        // CoreOrderIntent.Id is applied to the id before it goes into the request path.
        CoreOrderIntent.Id(id);
        var tenant = snapshot.TenantId ?? throw new CoreApiException("service_unavailable");
        // Products have their own path; every other family sits under catalog/ and the name from
        // FamilyName.
        var path = family == CoreCatalogFamily.Products
            ? $"/v1/tenants/{tenant}/products/{id}"
            : $"/v1/tenants/{tenant}/catalog/{CoreCatalogCommand.FamilyName(family)}/{id}";
        JsonElement record;
        try { record = await api.RequestAsync<JsonElement>(path, session: snapshot, ct: ct); }
        catch (CoreApiException e) when (e.Status == 404) { return null; }
        var bound = new CoreCatalogBoundRecord(new CoreDataScope(snapshot.Credentials.User.Id, tenant), snapshot.Generation, snapshot.CacheStamp, record);
        return CoreCatalogWriteSchema.Import(snapshot, bound, family);
    }
}
