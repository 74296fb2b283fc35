/*
 * Fetches and submits the supplier application for an authenticated scope. Submit validates the
 * command against that scope before sending its exact body. The static helpers read JSON fields
 * strictly and throw invalid_response when a field is missing, mistyped or duplicated.
 */
using System.Text.Json;
using FuneralCRM.Application.CoreApi;

namespace FuneralCRM.Infrastructure.CoreApi;

/// <summary>Account-scoped HTTP transport. Every caller passes the canonical authenticated scope to the client.</summary>
public sealed partial class CoreSupplierApplicationsClient(CoreApiClient api)
{
    public async Task<CoreSupplierApplication?> Get(CoreSnapshot scope, CancellationToken ct = default) =>
        Parse(await api.SupplierApplicationAsync(scope, ct: ct), scope);

    public async Task<CoreSupplierApplication> Submit(CoreSnapshot scope, CoreSupplierSubmission command, CancellationToken ct = default)
    {
        command.Validate(scope);
        var result = Parse(await api.SupplierApplicationAsync(scope, command.ExactBody, ct), scope);
        // Unlike Get, Submit never returns null, because a null parse result throws.
        return result ?? throw new CoreApiException("invalid_response");
    }

    internal static void EnsureNoDuplicateFields(JsonElement obj)
    {
        var names = obj.EnumerateObject().Select(@field => @field.Name).ToArray();
        // The ordinal comparison treats names that differ only in case as distinct, so
        // {"a":1,"a":2} fails while {"a":1,"A":2} passes.
        if (names.Distinct(StringComparer.Ordinal).Count() != names.Length) throw new CoreApiException("invalid_response");
    }

    internal static string RequiredString(JsonElement obj, string key)
    {
        if (!obj.TryGetProperty(key, out var value) || value.ValueKind != JsonValueKind.String) throw new CoreApiException("invalid_response");
        return value.GetString()!;
    }

    internal static int RequiredInt(JsonElement obj, string key)
    {
        // A number with a fraction, or one outside int range, fails the same way as a missing
        // field.
        if (!obj.TryGetProperty(key, out var value) || !value.TryGetInt32(out var result)) throw new CoreApiException("invalid_response");
        return result;
    }
}
