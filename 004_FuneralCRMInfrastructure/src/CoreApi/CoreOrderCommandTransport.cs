/*
 * Forwards prebuilt order command intents to CoreApiClient after checking that each intent is
 * valid and belongs to the snapshot's user and tenant, and also serves command status lookups and
 * read-authority checks.
 */
using System.Text.Json;
using FuneralCRM.Application.CoreApi;
namespace FuneralCRM.Infrastructure.CoreApi;
public sealed class CoreOrderCommandTransport : ICoreOrderCommandTransport
{
    private CoreApiClient client;public CoreOrderCommandTransport(CoreApiClient api)  {client = api;}public Task ValidateAuthorityAsync(CoreSnapshot snapshot, CancellationToken ct){return client.ValidateReadAuthorityAsync(snapshot, ct);}
    /// <summary>
    /// A user or tenant mismatch throws scope_mismatch before any request; the intent's body bytes
    /// go out through RequestExactJsonAsync.
    /// </summary>
    public Task<System.Text.Json.JsonElement> SendAsync(CoreSnapshot snapshot, CoreOrderIntent intent, CancellationToken ct){intent.Validate();if (intent.Scope.UserId != snapshot.Credentials.User.Id || intent.Scope.TenantId != snapshot.TenantId)throw new CoreApiException("scope_mismatch");return client.RequestExactJsonAsync(intent.Path, intent.BodyBytes(), snapshot, ct);}
    /// <summary>
    /// A missing cancel body is also reported as scope_mismatch; an invalid base64 body throws
    /// FormatException.
    /// </summary>
    public Task<System.Text.Json.JsonElement> CancelAsync(CoreSnapshot snapshot, CoreOrderIntent intent, CancellationToken ct){intent.Validate();if (intent.Scope.UserId != snapshot.Credentials.User.Id || intent.Scope.TenantId != snapshot.TenantId || intent.CancelBodyBase64 is null) throw new CoreApiException("scope_mismatch");return client.RequestCancellationAsync(intent.CommandId, Convert.FromBase64String(intent.CancelBodyBase64), snapshot, ct);}
    /// <summary>
    /// The result of CoreOrderIntent.Id is discarded; the path uses commandId as passed and the
    /// snapshot's TenantId.
    /// </summary>
    public Task<System.Text.Json.JsonElement> StatusAsync(CoreSnapshot snapshot, string commandId, CancellationToken ct){CoreOrderIntent.Id(commandId);return client.RequestAsync<JsonElement>("/v1/tenants/" + snapshot.TenantId + "/commands/" + commandId, null, null, snapshot, null, ct);}
}
