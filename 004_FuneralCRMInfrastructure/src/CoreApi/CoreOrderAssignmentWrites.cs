/*
 * Sends order assignment commands (create, act, remove) to the core API and keeps a short
 * per-user, per-tenant cache of the staff list. Each write first checks permission through
 * CoreOrderAssignments, then derives a ledger key so the same logical command reuses one command
 * id across retries. SendAsync posts the body and settles that ledger entry on success or a
 * definitive refusal. The staff cache and its timestamp are guarded by the gate lock.
 */
using System.Text;
using System.Text.Json.Nodes;
using FuneralCRM.Application.CoreApi;

namespace FuneralCRM.Infrastructure.CoreApi;

public sealed class CoreOrderAssignmentWrites
{
    public static readonly TimeSpan StaffTtl = TimeSpan.FromSeconds(120);
    private CoreApiClient client;
    private readonly CoreTaskCommandLedger commands;
    private readonly Func<DateTimeOffset> now;
    private readonly Func<CoreSnapshot, CancellationToken, Task<IReadOnlyList<CoreStaffMember>>> loadStaff;
    private readonly object gate = new();
    /// <summary>
    /// Cached staff list with the scope it was loaded for and when; null means nothing is cached.
    /// </summary>
    private (string Scope, DateTimeOffset At, IReadOnlyList<CoreStaffMember> Items)? staff;
    public CoreOrderAssignmentWrites(CoreApiClient api, CoreTaskCommandLedger? ledger = null, Func<DateTimeOffset>? clock = null, Func<CoreSnapshot, CancellationToken, Task<IReadOnlyList<CoreStaffMember>>>? staffLoader = null)
    { client = api;loadStaff = staffLoader!; commands = ledger ?? new(); now = clock ?? (() => DateTimeOffset.UtcNow); }
    public CoreTaskCommandLedger Ledger => commands;
    public async Task<IReadOnlyList<CoreStaffMember>> StaffAsync(CoreSnapshot session, CancellationToken ct, bool force = false)
    {
        var scope = session.Credentials.User.Id + "/" + Tenant(session);
        // Cache hit only for the same user/tenant scope and an age under StaffTtl: loaded at t, a
        // call at t+119s reuses it, at t+120s reloads. Passing force skips the cache.
        lock (gate) if (!force && staff is { } c && c.Scope == scope && now() - c.At < StaffTtl) return c.Items;
        // With no loader supplied, each miss builds a fresh CoreTasksWrites to fetch the list.
        // Concurrent misses each load, and the later store below replaces the earlier.
        var loaded = await (loadStaff ?? ((CoreSnapshot s, CancellationToken t) => new CoreTasksWrites(client, null).StaffAsync(s, t)))(session, ct);
        lock (gate) staff = (scope, now(), loaded); return loaded;
    }
    public void InvalidateStaff() { lock (gate) staff = null; }
    public async Task<string> AssignAsync(CoreSnapshot session, string orderId, string orderStatus, string staffId, IReadOnlyList<string> serviceTypes, bool isLead, string notes, CancellationToken ct)
    {
        // Permission is checked before the key is built or anything is sent.
        if (!CoreOrderAssignments.CanAssign(session.Context.Organization, orderStatus)) throw new CoreApiException("forbidden", 403);
        // The key holds the order, the staff member and the whole assignment, so submitting the
        // same assignment again reuses its command id.
        var stable = CoreOrderAssignments.CreateBody("_", orderId, staffId, serviceTypes, isLead, notes);
        // The "_" placeholder id is stripped so the key depends only on the assignment fields.
        stable.Remove("commandId");
        // New assignments have no version, so 0 is used.
        var key = CoreTaskCommandLedger.Key(orderId, "assign", 0, stable);
        return await SendAsync(session, "/v1/tenants/" + Tenant(session) + "/assignments", key,
            CoreOrderAssignments.CreateBody(commands.CommandFor(key), orderId, staffId, serviceTypes, isLead, notes), ct);
    }
    public Task<string> ActAsync(CoreSnapshot session, CoreOrderAssignment a, string action, CancellationToken ct)
    {
        if (!CoreOrderAssignments.CanAct(session.Context.Organization, session.Credentials.User.Id, a, action)) throw new CoreApiException("forbidden", 403);
        // The key includes the assignment version, so acting again after the version changes gets
        // a new command id; checked throws OverflowException for versions beyond int range.
        var key = CoreTaskCommandLedger.Key(a.Id, action, checked((int)a.Version), new JsonObject()); return SendAsync(session, CoreOrderAssignments.ActionPath(Tenant(session), a.Id, action), key, CoreOrderAssignments.ActionBody(commands.CommandFor(key), a.Version), ct);
    }
    public Task<string> RemoveAsync(CoreSnapshot session, string orderStatus, CoreOrderAssignment a, CancellationToken ct)
    {
        if (!CoreOrderAssignments.CanRemove(session.Context.Organization, orderStatus, a)) throw new CoreApiException("forbidden", 403);
        // Removal is sent as a reject, so it shares its key and command id with a reject of the
        // same assignment version.
        return ActAsync(session, a, "reject", ct);
    }
    /// <summary>
    /// Sends one assignment command and returns its id. The command is settled (forgotten) on an
    /// answer or a definitive refusal; any other failure keeps it, so a retry resends the same id.
    /// </summary>
    private async Task<string> SendAsync(CoreSnapshot session, string path, string key, JsonObject body, CancellationToken ct)
    {
        // The root element is cloned so it stays valid after the document is disposed.
        using var document = System.Text.Json.JsonDocument.Parse(body.ToJsonString());
        try
        {
            await client.RequestAsync<System.Text.Json.JsonElement>(path, HttpMethod.Post, document.RootElement.Clone(), session, ct: ct);
        }
        catch (CoreApiException f) when (CoreMutationFailure.IsDefinitive(f))
        {
            // Settled before rethrowing, so the next attempt gets a fresh id.
            commands.Complete(key);
            throw;
        }
        commands.Complete(key);
        // The id returned is the one the ledger supplied for this key.
        return body["commandId"]!.GetValue<string>();
    }
    /// <summary>
    /// A session without a tenant fails as service_unavailable before any key or request.
    /// </summary>
    private static string Tenant(CoreSnapshot session) => session.TenantId ?? throw new CoreApiException("service_unavailable");
}
