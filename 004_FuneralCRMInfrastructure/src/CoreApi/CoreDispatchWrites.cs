/*
 * Sends one dispatch action to the core API as an idempotent command and returns the version the
 * server committed. CoreDispatchRules decides whether the action is allowed and builds the body
 * and path. CoreTaskCommandLedger supplies a command id keyed by the record, the action path, the
 * expected version and the body content, and that entry is completed once the outcome is known.
 */
using FuneralCRM.Application.CoreApi;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FuneralCRM.Infrastructure.CoreApi;

public sealed class CoreDispatchWrites
{
    private readonly CoreApiClient api;
    private readonly CoreTaskCommandLedger commands;
    public CoreDispatchWrites(CoreApiClient api, CoreTaskCommandLedger? ledger = null) { this.api = api; this.commands = ledger ?? new(); }
    public CoreTaskCommandLedger Ledger { get { return this.commands; } }

    public async Task<Int64> ActAsync(
        CoreSnapshot session,
        CoreDispatchRef r,
        CoreDispatchAction action,
        String? assignedToId,
        String? text,
        CancellationToken ct)
    {
        if (!CoreDispatchRules.Actions(r, session.Context.Organization, session.Credentials.User.Id).Contains(action))
        {
            throw new CoreApiException("forbidden", 403);
        }
        String tenant = session.TenantId ?? throw new CoreApiException("service_unavailable");
        // The body is built with a dummy command id that is then removed, so the ledger key
        // depends only on the request's content and not on which command id it gets.
        JsonObject fingerprint = CoreDispatchRules.Body("_", r, action, assignedToId, text);
        fingerprint.Remove("commandId");
        String commandKey = CoreTaskCommandLedger.Key(
            r.Id,
            CoreDispatchRules.Path(action),
            checked((int)r.Version),
            fingerprint);
        JsonObject body = CoreDispatchRules.Body(
            this.commands.CommandFor(commandKey),
            r,
            action,
            assignedToId,
            text);
        using JsonDocument doc = JsonDocument.Parse(body.ToJsonString());
        try
        {
            JsonElement row = await this.api.RequestAsync<JsonElement>(
                CoreDispatchRules.ActionPath(
                    tenant,
                    r.Id,
                    action),
                HttpMethod.Post,
                doc.RootElement.Clone(),
                session,
                null,
                ct);
            // The receipt must name the same record and a version higher than the one acted on;
            // otherwise the command's result cannot be trusted.
            if (row.ValueKind != JsonValueKind.Object ||
                !row.TryGetProperty("id", out JsonElement id) ||
                id.ValueKind != JsonValueKind.String ||
                id.GetString() != r.Id ||
                !row.TryGetProperty("version", out JsonElement version) ||
                !version.TryGetInt64(out Int64 committed) ||
                committed <= r.Version)
            {
                throw new CoreApiException("command_receipt_mismatch");
            }
            this.commands.Complete(commandKey);
            return committed;
        }
        catch (CoreApiException ex) when (CoreMutationFailure.IsDefinitive(ex))
        {
            this.commands.Complete(commandKey);
            throw;
        }
    }
}
