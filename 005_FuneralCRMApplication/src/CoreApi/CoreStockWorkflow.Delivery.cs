using System.Text;
using System.Text.Json;

namespace FuneralCRM.Application.CoreApi;

public sealed partial class CoreStockWorkflow
{
    /// <summary>
    /// Sends one stored command, unchanged, and settles it: an answer applies it, a version
    /// conflict or a final refusal drops it, and any other failure keeps it for a later retry with
    /// the next backoff step.
    /// </summary>
    private async Task<CoreStockOutcome> DeliverAsync(
        CoreDataScope scope,
        ICoreStockTransport transport,
        CoreStockPendingCommand pending,
        CancellationToken ct)
    {
        JsonElement reply;
        try
        {
            reply = await transport.AdjustAsync(pending.ProductId, Encoding.UTF8.GetBytes(pending.Body), ct);
        }
        catch (CoreApiException e) when (IsVersionConflict(e) || IsDefinitiveRejection(e))
        {
            await commandStore.RemoveAsync(scope, pending.ProductId, pending.CommandId, ct);
            return new CoreStockOutcome(IsVersionConflict(e) ? CoreStockOutcomeKind.Conflict : CoreStockOutcomeKind.Rejected, e.Code);
        }
        catch (Exception e) when (e is CoreApiException or HttpRequestException or TimeoutException
                                  || e is OperationCanceledException && !ct.IsCancellationRequested)
        {
            var attempts = pending.Attempts + 1;
            await commandStore.SaveAsync(scope, pending with { Attempts = attempts, NextAttemptAt = clock.GetUtcNow() + Backoff(attempts) }, ct);
            return new CoreStockOutcome(CoreStockOutcomeKind.Stuck, (e as CoreApiException)?.Code);
        }
        await commandStore.RemoveAsync(scope, pending.ProductId, pending.CommandId, ct);
        decimal? quantity = reply.ValueKind == JsonValueKind.Object && reply.TryGetProperty("quantity", out var q) && q.TryGetDecimal(out var qv) ? qv : null;
        int? version = reply.ValueKind == JsonValueKind.Object && reply.TryGetProperty("version", out var v) && v.TryGetInt32(out var vv) ? vv : null;
        return new CoreStockOutcome(CoreStockOutcomeKind.Applied, null, quantity, version);
    }
}
