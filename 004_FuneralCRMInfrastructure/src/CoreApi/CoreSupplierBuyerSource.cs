/*
 * Reads one page of supplier marketplace offers for the snapshot's tenant, using the filter's
 * query and an optional cursor. It checks the snapshot, then confirms read authority before the
 * request and again after parsing, and returns the page only after both checks complete.
 */
using FuneralCRM.Application.CoreApi;
using System.Text.Json;

namespace FuneralCRM.Infrastructure.CoreApi;

public sealed class CoreSupplierBuyerSource(CoreApiClient api) : ICoreSupplierBuyerSource
{
    public async Task<CoreSupplierBuyerPage> ReadAsync(CoreSnapshot snapshot, CoreSupplierBuyerFilter filter, string? after, CancellationToken ct)
    {
        CoreSupplierBuyerParser.Require(snapshot);
        var query = filter.Query(after);
        await api.ValidateReadAuthorityAsync(snapshot, ct);
        var json = await api.RequestAsync<JsonElement>("/v1/tenants/" + snapshot.TenantId + "/supplier-marketplace/offers", query: query, session: snapshot, ct: ct);
        var page = CoreSupplierBuyerParser.Parse(json, after);
        await api.ValidateReadAuthorityAsync(snapshot, ct);
        return page;
    }
}
