/*
 * Reads home-screen tasks for the session's tenant and one task in detail. Both list methods check
 * read authority, read every page of the tasks collection through CoreRecordsReader, and decode
 * each row with CoreHomeBlocks.DecodeTask. ReadAsync then keeps only what CoreHomeBlocks.Active
 * selects, while ReadAllAsync passes everything through CoreHomeBlocks.Sorted. TaskAsync fetches a
 * single task by id and combines the decoded task with extra fields read straight from the raw
 * row.
 */
using FuneralCRM.Application.CoreApi;
using System.Globalization;
using System.Text.Json;

namespace FuneralCRM.Infrastructure.CoreApi;

public sealed class CoreHomeTasksSource
{
    private CoreApiClient api;
    private ICoreOpaqueIds ids;

    public CoreHomeTasksSource(CoreApiClient api, ICoreOpaqueIds ids) { this.api = api; this.ids = ids; }
    public async Task<IReadOnlyList<CoreHomeTask>> ReadAsync(CoreSnapshot session, CancellationToken ct)
    {
        await this.api.ValidateReadAuthorityAsync(session, ct);
        var pages = await new CoreRecordsReader(this.api, this.ids).PagesAsync(session,
            "tasks",
            "records",
            "id",
            ct);
        return CoreHomeBlocks.Active(pages.Select(CoreHomeBlocks.DecodeTask));
    }
    public async Task<IReadOnlyList<CoreHomeTask>> ReadAllAsync(CoreSnapshot session, CancellationToken ct)
    {
        await this.api.ValidateReadAuthorityAsync(session, ct);
        var pages = await new CoreRecordsReader(this.api, this.ids).PagesAsync(session,
            "tasks",
            "records",
            "id",
            ct);
        return CoreHomeBlocks.Sorted(pages.Select(CoreHomeBlocks.DecodeTask));
    }
    /// <summary>
    /// One task in its fullest shape, for the task card; a removed task reads as invalid.
    /// </summary>
    public async Task<CoreTaskDetail> TaskAsync(CoreSnapshot session, string id, CancellationToken ct)
    {
        await this.api.ValidateReadAuthorityAsync(session, ct);
        var tenant = session.TenantId ?? throw new CoreApiException("service_unavailable");
        var row = await this.api.RequestAsync<JsonElement>($"/v1/tenants/{tenant}/tasks/{id}", session: session, ct: ct);
        // A row that DecodeTask cannot turn into a task yields invalid_task.
        var task = CoreHomeBlocks.DecodeTask(row) ?? throw new CoreApiException("invalid_task");
        // Missing strings become empty strings, so the detail never carries null for the order id,
        // notes, assignee or assignee id.
        return new CoreTaskDetail(task.Id, CoreRecordsReader.Version(row), task.Title, task.Type, task.Status, task.OrderId ?? "",
            Text("notes") ?? "", task.Assignee ?? "", Text("assigneeId") ?? "", task.DueAt, Time("startedAt"), Time("completedAt"), Time("createdAt"),
            row.TryGetProperty("reminderEnabled", out var enabled) && enabled.ValueKind == JsonValueKind.True,
            row.TryGetProperty("reminderMinutes", out var minutes) && minutes.TryGetInt32(out var value) ? value : null,
            task.OrderLabel);

        // Returns null for a missing key or for any non-string value.
        string? Text(string key) =>
            row.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        // Times without an offset are read as UTC, and missing or unparseable times become null.
        DateTimeOffset? Time(string key) =>
            DateTimeOffset.TryParse(Text(key), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at) ? at : null;
    }
}
