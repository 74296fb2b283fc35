using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using FuneralCRM.Application.CoreApi;

namespace FuneralCRM.Infrastructure.CoreApi;

/// <summary>
/// Core task writes and the staff list a task can be assigned to. A create is keyed by its form,
/// so submitting the same form again after a lost answer targets the same task id and command.
/// </summary>
public sealed class CoreTasksWrites
{
    private readonly CoreApiClient api;
    private readonly CoreTaskCommandLedger commands;

    public CoreTasksWrites(CoreApiClient api, CoreTaskCommandLedger? ledger = null)
    {
        this.api = api;
        commands = ledger ?? new();
    }

    public CoreTaskCommandLedger Ledger => commands;

    /// <summary>The tenant's staff, as {"items": [{id, name, role}]}; a row without an id is refused.</summary>
    public async Task<IReadOnlyList<CoreStaffMember>> StaffAsync(CoreSnapshot session, CancellationToken ct = default)
    {
        var root = await api.RequestAsync<JsonElement>("/v1/tenants/" + Tenant(session) + "/staff", session: session, ct: ct);
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
            throw new CoreApiException("invalid_response");
        return items.EnumerateArray().Select(x => new CoreStaffMember(
                Text(x, "id") ?? throw new CoreApiException("invalid_response"),
                Text(x, "name") ?? "Сотрудник",
                Text(x, "role") ?? ""))
            .ToArray();
    }

    public async Task<CoreTaskDetail> CreateAsync(CoreSnapshot session, CoreTaskDraft draft, CancellationToken ct = default)
    {
        var tenant = Tenant(session);
        var stable = Data(draft);
        var formKey = "task\0" + tenant + "\0" + stable.ToJsonString();
        var id = commands.TaskIdFor(formKey);
        var key = CoreTaskCommandLedger.Key(id, "POST", 0, stable);
        var body = new JsonObject { ["commandId"] = commands.CommandFor(key), ["version"] = 0, ["data"] = Data(draft) };
        try
        {
            using var document = JsonDocument.Parse(body.ToJsonString());
            var receipt = await api.RequestAsync<JsonElement>("/v1/tenants/" + tenant + "/tasks/" + id, HttpMethod.Post, document.RootElement.Clone(), session, ct: ct);
            if (receipt.ValueKind != JsonValueKind.Object || Text(receipt, "id") != id
                || !receipt.TryGetProperty("version", out var v) || !v.TryGetInt32(out var version) || version < 1)
                throw new CoreApiException("command_receipt_mismatch");
            commands.Complete(key);
            commands.CompleteCreate(formKey);
            return new CoreTaskDetail(id, version, draft.Title.Trim(), draft.Type, Text(receipt, "status") ?? "NEW", draft.OrderId ?? "",
                draft.Notes, draft.AssigneeName, draft.AssigneeId, draft.DueAt, null, null, DateTimeOffset.UtcNow,
                draft.ReminderEnabled, draft.ReminderMinutes);
        }
        catch (CoreApiException f) when (CoreMutationFailure.IsDefinitive(f))
        {
            commands.Complete(key);
            commands.CompleteCreate(formKey);
            throw;
        }
    }

    /// <summary>The edited form of a task, sent with the version it was read at; returns the version committed.</summary>
    public Task<int> UpdateAsync(CoreSnapshot session, CoreTaskDetail task, CoreTaskDraft draft, CancellationToken ct = default) =>
        CommandAsync(session, task, "PATCH", Data(draft), ct);

    /// <summary>A status action (start, complete) on a task, sent with its version; returns the version committed.</summary>
    public Task<int> ActAsync(CoreSnapshot session, CoreTaskDetail task, CoreTaskAction action, CancellationToken ct = default) =>
        CommandAsync(session, task, action.Target, null, ct);

    /// <summary>
    /// One change to an existing task, keyed like a create so a resend after a lost answer reuses
    /// its command id; a receipt for another task or without a newer version is refused.
    /// </summary>
    private async Task<int> CommandAsync(CoreSnapshot session, CoreTaskDetail task, string action, JsonObject? data, CancellationToken ct)
    {
        var tenant = Tenant(session);
        var key = CoreTaskCommandLedger.Key(task.Id, action, task.Version, data ?? new JsonObject());
        var body = new JsonObject { ["commandId"] = commands.CommandFor(key), ["version"] = task.Version };
        if (data is not null) body["data"] = data.DeepClone();
        var path = "/v1/tenants/" + tenant + "/tasks/" + task.Id + (data is null ? "/" + action : "");
        try
        {
            using var document = JsonDocument.Parse(body.ToJsonString());
            var receipt = await api.RequestAsync<JsonElement>(path, data is null ? HttpMethod.Post : HttpMethod.Patch, document.RootElement.Clone(), session, ct: ct);
            if (receipt.ValueKind != JsonValueKind.Object || Text(receipt, "id") != task.Id
                || !receipt.TryGetProperty("version", out var v) || !v.TryGetInt32(out var version) || version <= task.Version)
                throw new CoreApiException("command_receipt_mismatch");
            commands.Complete(key);
            return version;
        }
        catch (CoreApiException f) when (CoreMutationFailure.IsDefinitive(f))
        {
            commands.Complete(key);
            throw;
        }
    }

    private static JsonObject Data(CoreTaskDraft draft)
    {
        var data = new JsonObject
        {
            ["title"] = draft.Title.Trim(),
            ["type"] = draft.Type,
            ["notes"] = draft.Notes,
            ["assigneeId"] = string.IsNullOrWhiteSpace(draft.AssigneeId) ? null : draft.AssigneeId,
            ["assignee"] = string.IsNullOrWhiteSpace(draft.AssigneeName) ? null : draft.AssigneeName,
            ["reminderEnabled"] = draft.ReminderEnabled,
        };
        if (draft.DueAt is { } due) data["dueAt"] = due.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        if (draft.OrderId is { Length: > 0 } order) data["orderId"] = order;
        if (draft.ReminderMinutes is { } minutes) data["reminderMinutes"] = minutes;
        return data;
    }

    private static string? Text(JsonElement value, string key) =>
        value.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static string Tenant(CoreSnapshot session) => session.TenantId ?? throw new CoreApiException("service_unavailable");
}
