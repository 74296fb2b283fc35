/*
 * Posts a raw JSON body to Core's inventory adjust endpoint for one product in the snapshot's
 * tenant and returns the parsed reply. The path is built only from parsed GUIDs, so ids that are
 * not in hyphenated D form are rejected before any request.
 */
using System.Text.Json;
using FuneralCRM.Application.CoreApi;

namespace FuneralCRM.Infrastructure.CoreApi;

/// <summary>Exact Core inventory-adjust path and JSON transport.</summary>
public sealed class CoreStockTransport(CoreApiClient api, CoreSnapshot snapshot) : ICoreStockTransport
{
    private CoreApiClient Api { get; } = api;

    public static string PathFor(string tenantId, string productId)
    {
        if (!Guid.TryParseExact(tenantId, "D", out var t) || !Guid.TryParseExact(productId, "D", out var p))
            throw new CoreApiException("invalid_url");
        return $"/v1/tenants/{t}/inventory/{p}/adjust";
    }

    private CoreSnapshot Snapshot { get; } = snapshot;
    public Task<JsonElement> AdjustAsync(string productId, ReadOnlyMemory<byte> body, CancellationToken ct) =>
        Api.RequestExactJsonAsync(PathFor(Snapshot.TenantId ?? throw new CoreApiException("service_unavailable"), productId), body, Snapshot, ct);
}
