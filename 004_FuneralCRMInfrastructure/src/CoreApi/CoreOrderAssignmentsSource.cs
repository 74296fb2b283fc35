/*
 * Returns the assignments for one order by checking the order id and read authority, then reading
 * every assignment page and filtering by order.
 */
using FuneralCRM.Application.CoreApi;

namespace FuneralCRM.Infrastructure.CoreApi;
public sealed class CoreOrderAssignmentsSource {
 private CoreApiClient api; private ICoreOpaqueIds ids;
 public CoreOrderAssignmentsSource(CoreApiClient api, ICoreOpaqueIds ids) { this.api=api; this.ids=ids; }
 public async Task<IReadOnlyList<CoreOrderAssignment>> ReadAsync(CoreSnapshot session, string orderId, CancellationToken ct) {
  // The order id is checked before any authority or network call is made.
  CoreOrderIntent.Id(orderId); await api.ValidateReadAuthorityAsync(session,ct);
  var rows=await new CoreRecordsReader(api,ids).PagesAsync(session,"assignments","records","id",ct);
  return CoreOrderAssignments.ForOrder(rows,orderId);
 }
}
