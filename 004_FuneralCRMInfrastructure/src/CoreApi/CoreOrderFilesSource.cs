/*
 * Lists an order's file metadata by following cursor pages from the Core API, and reads a single
 * file's content. ReadAsync needs a tenant and a role and permissions that CoreOrderFiles.CanSee
 * accepts before any request is made. It then collects each decoded page and returns the combined
 * list through CoreOrderFiles.Ordered.
 */
using System.Text.Json;
using FuneralCRM.Application.CoreApi;

namespace FuneralCRM.Infrastructure.CoreApi;

/// <summary>The order's protected file metadata. A reader that exhausts the
/// page cap is incomplete and refuses.</summary>
public sealed class CoreOrderFilesSource
{
    private readonly CoreApiClient _api;
    /// <summary>
    /// Caps a listing at 20 requests.
    /// </summary>
    private const int MaxPages = 20;

    public CoreOrderFilesSource(CoreApiClient api) { _api = api; }

    public async Task<IReadOnlyList<CoreOrderFile>> ReadAsync(
        CoreSnapshot session, string orderId, CancellationToken ct = default)
    {
        var tenant = session.TenantId ?? throw new CoreApiException("scope_mismatch");
        var path = CoreOrderFiles.ListPath(tenant, orderId);
        // A missing organization yields a null role and no permissions, leaving the decision to
        // CanSee.
        var perms = session.Context.Organization?.Perms ?? Array.Empty<string>();
        if (!CoreOrderFiles.CanSee(session.Context.Organization?.Role, perms))
        {
            throw new CoreApiException("phone_permission_required", 403);
        }
        var all = new List<CoreOrderFile>();
        string? after = null;
        for (var page = 0; page < MaxPages; page++)
        {
            // The first request carries no query; each later one sends the previous page's cursor
            // as "after".
            var query = after is null
                ? null
                : new Dictionary<string, string> { ["after"] = after };
            var root = await _api.RequestAsync<JsonElement>(
                path, null, null, session, query, ct).ConfigureAwait(false);
            var (files, next) = CoreOrderFiles.DecodePage(root);
            all.AddRange(files);
            // A repeated cursor also ends the loop, so a response that returns the same cursor
            // again cannot make it fetch that page forever.
            if (next is null || next == after) return CoreOrderFiles.Ordered(all);
            after = next;
        }
        throw new CoreApiException("too_many_pages");
    }

    /// <summary>
    /// Content reads are delegated directly to ReadOrderFileAsync.
    /// </summary>
    public Task<byte[]> ContentAsync(
        CoreSnapshot session, string orderId, string fileId,
        CancellationToken ct = default) =>
        _api.ReadOrderFileAsync(session, orderId, fileId, ct);
}
