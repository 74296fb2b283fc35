using FuneralCRM.Application.CoreApi;
using System.Text.Json;

namespace FuneralCRM.Infrastructure.CoreApi;

public sealed class CoreHomeTasksSource
{
    private CoreApiClient api;
    private ICoreOpaqueIds ids;

    public CoreHomeTasksSource(CoreApiClient api, ICoreOpaqueIds ids) { this.api = api; this.ids = ids; }
    /// <summary>
    /// Returns only the active tasks, as chosen by CoreHomeBlocks.Active.
    /// </summary>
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
    /// <summary>
    /// Returns every task, ordered by CoreHomeBlocks.Sorted, without filtering for active ones.
    /// </summary>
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
}
