/*
 * Works with the Core salary and payroll-settings endpoints for one tenant. It reads the agent
 * settlement config and paged staff payroll rows, and it posts penalty, mark-paid, agent-config
 * and staff-payroll commands. Each write first checks that the session's organization may manage
 * salaries. It then builds the body with a placeholder command id to derive a ledger key from the
 * stable content, asks the ledger for the command id tied to that key, and posts the real body
 * through SendAsync. SendAsync accepts a reply only if it echoes the target id and a higher
 * version.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using FuneralCRM.Application.CoreApi;

namespace FuneralCRM.Infrastructure.CoreApi;

/// <summary>Core salary/payroll reads plus staff payroll settings, agent base, penalty, and mark-paid mutations.</summary>
public sealed class CoreSalaryWrites
{
    private CoreApiClient Api { get; }
    /// <summary>
    /// The ledger hands out command ids per key and is told when a key is finished; the clock only
    /// stamps the penalty date.
    /// </summary>
    private readonly CoreTaskCommandLedger commands; private readonly Func<DateTimeOffset> now;
    public CoreSalaryWrites(CoreApiClient api, CoreTaskCommandLedger? ledger = null, Func<DateTimeOffset>? clock = null)
    { Api = api; commands = ledger ?? new(); now = clock ?? (() => DateTimeOffset.UtcNow); }
    public CoreTaskCommandLedger Ledger => commands;

    /// <summary>Core settlement base only.</summary>
    public async Task<CoreAgentConfig?> AgentConfigAsync(CoreSnapshot session, CancellationToken ct = default)
    {
        JsonElement c;
        try { c = await Api.RequestAsync<JsonElement>("/v1/tenants/" + Tenant(session) + "/salary/config/AGENT", session: session, ct: ct); }
        catch (CoreApiException h) when (h.Status == 404) { return null; }
        // fixedAmount is read in major units and converted to cents. A missing value gives 0, and
        // a missing percent on the next line also gives 0.
        var old = c.TryGetProperty("fixedAmount", out var fixedAmount) && fixedAmount.TryGetDecimal(out var fixedMajor) ? (long)Math.Round(fixedMajor * 100) : 0L;
        var percent = c.TryGetProperty("percentOfOrder", out var percentOfOrder) && percentOfOrder.TryGetDouble(out var p) ? p : 0;
        var active = c.TryGetProperty("isActive", out var isActive) && isActive.ValueKind == JsonValueKind.True;
        return new(old, percent, active, Version(c));
    }

    /// <summary>Immutable Core payroll versions; each row is the complete current settlement basis.</summary>
    public async Task<IReadOnlyList<CoreStaffPayroll>> StaffPayrollAsync(CoreSnapshot session, CancellationToken ct = default)
    {
        var result = new List<CoreStaffPayroll>(); string? after = null;
        // At most 50 pages of 200 rows are fetched, which is 10,000 rows; rows beyond that are not
        // read.
        for (var page = 0; page < 50; page++)
        {
            var p = new Dictionary<string, string> { ["limit"] = "200" }; if (after is not null) p["after"] = after;
            var j = await Api.RequestAsync<JsonElement>("/v1/tenants/" + Tenant(session) + "/payroll-settings/staff", session: session, query: p, ct: ct);
            if (!j.TryGetProperty("items", out var a) || a.ValueKind != JsonValueKind.Array) throw new CoreApiException("invalid_page");
            foreach (var x in a.EnumerateArray())
            {
                // Rows marked deleted are skipped, so only live settings are returned.
                if (x.TryGetProperty("deleted", out var del) && del.ValueKind == JsonValueKind.True) continue;
                var d = x.GetProperty("data");
                string? t(string n) => d.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
                double num(string n, double def) => d.TryGetProperty(n, out var v) && v.TryGetDouble(out var n2) ? n2 : def;
                // Absent fields default to salaryType DEFAULT, fixedAmount 0, percent 0 and
                // coefficient 1, while a missing or non-positive version throws.
                result.Add(new(x.GetProperty("id").GetString()!, t("salaryType") ?? "DEFAULT",
                    d.TryGetProperty("fixedAmount", out var fx) && fx.TryGetInt64(out var m) ? m : 0L,
                    num("percentOfOrder", 0), num("personalCoefficient", 1), Version(x), t("staffName")));
            }
            // Only a string nextAfter continues paging as the next cursor; anything else ends the
            // loop.
            after = j.TryGetProperty("nextAfter", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() : null;
            if (after is null) break;
        }
        return result;
    }

    public async Task<string> CreatePenaltyAsync(CoreSnapshot session, string staffId, long amountCents, string description, CancellationToken ct = default)
    {
        Require(session);
        var tenant = Tenant(session);
        // The body is built with a placeholder id and the epoch date, and then commandId and date
        // are removed. This makes the form key depend only on the fields built from staffId,
        // amount and description, so an identical penalty in the same tenant produces the same
        // form key.
        var stable = CoreSalaryWriteRules.PenaltyBody("_", staffId, amountCents, description, DateTimeOffset.UnixEpoch);
        stable.Remove("commandId"); stable.Remove("date");
        // NUL separators keep the prefix, the tenant and the JSON from running together into an
        // ambiguous key.
        var formKey = "penalty\0" + tenant + "\0" + stable.ToJsonString();
        var id = "penalty-" + commands.TaskIdFor(formKey);
        var key = CoreTaskCommandLedger.Key(id, "POST", 0, stable);
        var body = CoreSalaryWriteRules.PenaltyBody(commands.CommandFor(key), staffId, amountCents, description, now());
        // The form key is completed on success and on a definitive failure. Any other failure
        // leaves it uncompleted in the ledger for a retry.
        try { await SendAsync(session, "salary/records/" + id, id, key, body, 0, ct); commands.CompleteCreate(formKey); return id; }
        catch (CoreApiException f) when (CoreMutationFailure.IsDefinitive(f)) { commands.CompleteCreate(formKey); throw; }
    }
    public Task<long> MarkPaidAsync(CoreSnapshot session, CoreSalaryRecord r, string? reference, CancellationToken ct = default)
    {
        // Safe rejects ids that are not 1 to 128 ASCII letters, digits, '-' or '_' before the id
        // is placed in the URL path.
        Require(session); Safe(r.Id);
        var stable = CoreSalaryWriteRules.PaidBody("_", r, reference);
        stable.Remove("commandId");
        // checked throws OverflowException when the version exceeds int range, instead of wrapping
        // into a different key.
        var key = CoreTaskCommandLedger.Key(r.Id, "paid", checked((int)r.Version), stable);
        return SendAsync(session, "salary/records/" + r.Id + "/paid", r.Id, key, CoreSalaryWriteRules.PaidBody(commands.CommandFor(key), r, reference), r.Version, ct);
    }
    public Task<long> SaveAgentConfigAsync(CoreSnapshot session, CoreAgentConfig c, CancellationToken ct = default)
    {
        Require(session);
        var stable = CoreSalaryWriteRules.AgentConfigBody("_", c);
        stable.Remove("commandId");
        var key = CoreTaskCommandLedger.Key("AGENT", "config", checked((int)c.Version), stable);
        return SendAsync(session, "salary/config/AGENT", "AGENT", key, CoreSalaryWriteRules.AgentConfigBody(commands.CommandFor(key), c), c.Version, ct);
    }
    public Task<long> SaveStaffPayrollAsync(CoreSnapshot session, CoreStaffPayroll p, CancellationToken ct = default)
    {
        Require(session);
        // The staff id is lowercased, so the path, the ledger key and the expected receipt id all
        // use one form.
        var id = p.StaffId.ToLowerInvariant();
        var stable = CoreSalaryWriteRules.StaffPayrollBody("_", p);
        stable.Remove("commandId");
        var key = CoreTaskCommandLedger.Key(id, "payroll", checked((int)p.Version), stable);
        return SendAsync(session, "payroll-settings/staff/" + id, id, key, CoreSalaryWriteRules.StaffPayrollBody(commands.CommandFor(key), p), p.Version, ct);
    }
    private async Task<long> SendAsync(CoreSnapshot session, string suffix, string id, string key, JsonObject body, long version, CancellationToken ct)
    {
        // The JsonObject is round-tripped into a JsonDocument; Clone keeps the element valid after
        // the using disposes the document.
        using var doc = JsonDocument.Parse(body.ToJsonString());
        try
        {
            var j = await Api.RequestAsync<JsonElement>("/v1/tenants/" + Tenant(session) + "/" + suffix, HttpMethod.Post, doc.RootElement.Clone(), session, ct: ct);
            // The receipt must be an object whose id matches the target, ignoring case, and whose
            // version is strictly greater than the one sent. For example, sending version 3 and
            // getting back 3 throws command_receipt_mismatch.
            if (j.ValueKind != JsonValueKind.Object || !j.TryGetProperty("id", out var rid) || rid.ValueKind != JsonValueKind.String || !string.Equals(rid.GetString(), id, StringComparison.OrdinalIgnoreCase) || !j.TryGetProperty("version", out var ver) || !ver.TryGetInt64(out var currentVersion) || currentVersion <= version) throw new CoreApiException("command_receipt_mismatch");
            // The key is completed only after a valid receipt, and the new version is returned so
            // callers can send it with their next write.
            commands.Complete(key); return currentVersion;
        } catch (CoreApiException f) when (CoreMutationFailure.IsDefinitive(f)) { commands.Complete(key); throw; }
    }

    private static void Require(CoreSnapshot session)
    {
        if (!CoreSalaryWriteRules.CanManage(session.Context.Organization)) throw new CoreApiException("forbidden", 403);
    }

    private static void Safe(string id)
    {
        if (id.Length is < 1 or > 128 || !id.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'))
            throw new CoreApiException("invalid_salary_record", 400);
    }
    /// <summary>
    /// A version must be a positive integer; 0, a negative value or a missing field throws
    /// invalid_version.
    /// </summary>
    private static long Version(JsonElement j) => j.TryGetProperty("version", out var e) && e.TryGetInt64(out var v) && v > 0 ? v : throw new CoreApiException("invalid_version");
    /// <summary>
    /// A session without a tenant id cannot address any endpoint, so it fails as
    /// service_unavailable.
    /// </summary>
    private static string Tenant(CoreSnapshot session) => session.TenantId ?? throw new CoreApiException("service_unavailable");
}
