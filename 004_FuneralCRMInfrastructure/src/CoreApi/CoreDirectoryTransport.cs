/*
 * Thin adapter that sends directory checks and writes to CoreApiClient. Recovery reuses the same
 * intent request with a "cancel" or "status" mode instead of a plain write.
 */
using FuneralCRM.Application.CoreApi;
using System.Text.Json;

namespace FuneralCRM.Infrastructure.CoreApi;

public sealed class CoreDirectoryTransport : ICoreDirectoryTransport
{
    private CoreApiClient api;

    public CoreDirectoryTransport(CoreApiClient api) { this.api = api; }
    public Task ValidateAuthorityAsync(CoreSnapshot snapshot, CancellationToken ct)
    {
        return this.api.ValidateReadAuthorityAsync(snapshot, ct);
    }
    public Task<JsonElement> WriteAsync(CoreSnapshot snapshot, CoreDirectoryIntent intent, CancellationToken ct)
    {
        // A null mode means an ordinary write of the intent.
        return this.api.RequestDirectoryAsync(intent, snapshot, null, ct);
    }
    public Task<JsonElement> RecoverAsync(CoreSnapshot snapshot, CoreDirectoryIntent intent, Boolean cancel, CancellationToken ct)
    {
        return this.api.RequestDirectoryAsync(intent, snapshot, cancel ? "cancel" : "status", ct);
    }
}
