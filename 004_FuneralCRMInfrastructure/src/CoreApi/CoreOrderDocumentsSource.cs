/*
 * Reads document data from the Core API: the organization profile, an order's contacts, and
 * organization images. JSON decoding is handed to CoreOrderDocuments, and image bytes come
 * straight from CoreApiClient. Profile and contact paths are built from the session's tenant, so a
 * session without a tenant fails with "scope_mismatch" before any request is sent.
 */
using System.Text.Json;
using FuneralCRM.Application.CoreApi;
using FuneralCRM.Domain.Orders;

namespace FuneralCRM.Infrastructure.CoreApi;

public sealed class CoreOrderDocumentsSource
{
    private readonly CoreApiClient _api;

    public CoreOrderDocumentsSource(CoreApiClient api) { _api = api; }

    /// <summary>
    /// Throws rather than building a path with an empty tenant segment.
    /// </summary>
    private static string Tenant(CoreSnapshot s) =>
        s.TenantId ?? throw new CoreApiException("scope_mismatch");

    /// <summary>The neutral organization profile, or null when it has not
    /// been saved yet (Core answers 404). Other failures propagate.</summary>
    public async Task<CoreOrderDocumentProfile?> ProfileAsync(
        CoreSnapshot snapshot, CancellationToken ct = default)
    {
        try
        {
            var root = await _api.RequestAsync<JsonElement>(
                "/v1/tenants/" + Tenant(snapshot) + "/documents/organization-profile",
                null, null, snapshot, ct: ct).ConfigureAwait(false);
            return CoreOrderDocuments.DecodeProfile(root);
        }
        catch (CoreApiException e) when (e.Status == 404)
        {
            return null;
        }
    }

    /// <summary>The neutral contact handovers with the client's local id
    /// stamped in.</summary>
    public async Task<IReadOnlyList<OrderContactRecord>> ContactsAsync(
        CoreSnapshot snapshot, string orderId, long localId,
        CancellationToken ct = default)
    {
        // orderId goes through CoreOrderIntent.Id before it is interpolated into the path.
        CoreOrderIntent.Id(orderId);
        var root = await _api.RequestAsync<JsonElement>(
            $"/v1/tenants/{Tenant(snapshot)}/orders/{orderId}/contacts",
            null, null, snapshot, ct: ct).ConfigureAwait(false);
        return CoreOrderDocuments.DecodeContacts(root, localId);
    }

    /// <summary>
    /// kind is passed unchanged; tenant resolution and the request itself are left to
    /// ReadOrganizationImageAsync.
    /// </summary>
    public Task<byte[]> ImageAsync(
        CoreSnapshot snapshot, string kind, CancellationToken ct = default) =>
        _api.ReadOrganizationImageAsync(snapshot, kind, ct);
}
