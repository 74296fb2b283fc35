/*
 * Fetches a tenant's report summary for a date range and an optional bucket count. CoreReportRules
 * builds the query and parses the result, and read authority is checked before and after the
 * request.
 */
namespace FuneralCRM.Infrastructure.CoreApi;
using FuneralCRM.Application.CoreApi;
using System.Text.Json;

public sealed class CoreReportSource(CoreApiClient api)
{
 public async Task<CoreReportSummary> ReadAsync(CoreSnapshot session,(DateTimeOffset From,DateTimeOffset To) range,CancellationToken ct,int? buckets=null)
 { await api.ValidateReadAuthorityAsync(session,ct);var rows=await api.RequestAsync<JsonElement>($"/v1/tenants/{session.TenantId}/reports/summary",session:session,ct:ct,query:CoreReportRules.Query(range,buckets));var result=CoreReportRules.Parse(rows);await api.ValidateReadAuthorityAsync(session,ct);return result; }
}
