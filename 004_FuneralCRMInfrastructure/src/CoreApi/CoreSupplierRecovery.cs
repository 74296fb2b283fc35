/*
 * Sends a journaled supplier submission and marks it applied, one submission at a time per user
 * and tenant. The session is validated between every step. The entry is prepared before sending
 * and marked applied only after the response has been checked against the sent body.
 */
using System.Text.Json;
using System.Collections.Concurrent;

namespace FuneralCRM.Infrastructure.CoreApi;

public sealed class CoreSupplierRecovery(
    FuneralCRM.Application.CoreApi.CoreApiSession session,
    FuneralCRM.Application.CoreApi.ICoreSupplierJournal journal,
    CoreSupplierApplicationsClient client)
{
    /// <summary>
    /// Static, so the one-at-a-time rule holds across all instances in the process. A semaphore is
    /// created for each directory key.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new();

    public async Task<FuneralCRM.Application.CoreApi.CoreSupplierApplication> SubmitAsync(
        FuneralCRM.Application.CoreApi.CoreSnapshot scope,
        FuneralCRM.Application.CoreApi.CoreSupplierSubmission command,
        CancellationToken ct = default)
    {
        await session.ValidateAsync(scope, ct);
        // A snapshot without a tenant fails with scope_mismatch before any gate is taken.
        var key = new FuneralCRM.Application.CoreApi.CoreDataScope(
            scope.Credentials.User.Id, scope.TenantId
                ?? throw new FuneralCRM.Application.CoreApi.CoreApiException(
                    "scope_mismatch", null)).DirectoryKey;
        var gate = Gates.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct);
        try
        {
            await session.ValidateAsync(scope, ct);
            var saved = await journal.PrepareAsync(scope, command, ct);
            if (saved.Applied)
                throw new FuneralCRM.Application.CoreApi.CoreApiException(
                    "supplier_submission_already_applied", null);
            await session.ValidateAsync(scope, ct);
            var response = await client.Submit(scope, saved.Command, ct);
            using var body = JsonDocument.Parse(saved.Command.ExactBody);
            var details = JsonSerializer.Deserialize<FuneralCRM.Application.CoreApi.CoreSupplierDetails>(
                body.RootElement.GetProperty("details"), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
            // With ExpectedVersion 4, the response must report version 5, status submitted, and
            // details equal to those in the sent body, read with web JSON defaults. The checked
            // addition throws on overflow.
            if (response.Version != checked(saved.Command.ExpectedVersion + 1)
                || response.Status != "submitted" || response.Details != details)
                throw new FuneralCRM.Application.CoreApi.CoreApiException("invalid_response", null);
            await session.ValidateAsync(scope, ct);
            await journal.AppliedAsync(scope, saved.Command, ct);
            await session.ValidateAsync(scope, ct);
            return response;
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Resends whatever command the journal holds. It fails with supplier_submission_missing if
    /// nothing is stored, and, through SubmitAsync, with supplier_submission_already_applied if the
    /// entry was already applied.
    /// </summary>
    public async Task<FuneralCRM.Application.CoreApi.CoreSupplierApplication> ResumeAsync(
        FuneralCRM.Application.CoreApi.CoreSnapshot scope,
        CancellationToken ct = default)
    {
        await session.ValidateAsync(scope, ct);
        return await SubmitAsync(scope,
            (await journal.LoadAsync(scope, ct)
                ?? throw new FuneralCRM.Application.CoreApi.CoreApiException("supplier_submission_missing", null)).Command, ct);
    }
}
