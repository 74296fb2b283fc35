/*
 * Loads dispatch requests for a session and returns them both as OrderRequestRecord rows and as
 * references keyed by local id. ReadWithRefsAsync checks read authority, pages the "requests"
 * array, maps each remote id to a local long id, then builds both outputs from the same rows
 * before checking authority again. ReadAsync keeps only the snapshot.
 */
namespace FuneralCRM.Infrastructure.CoreApi;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using FuneralCRM.Application.CoreApi;
using FuneralCRM.Domain.Dispatch;

public sealed class CoreRequestsSource
{
  readonly CoreApiClient api;
  readonly ICoreOpaqueIds ids;
  public CoreRequestsSource(CoreApiClient api,ICoreOpaqueIds ids)
  {
    this.api=api;this.ids=ids;
  }
  public async Task<RequestsSnapshot> ReadAsync(CoreSnapshot session,CancellationToken ct){return(await ReadWithRefsAsync(session,ct)).Requests;}
  public async Task<(RequestsSnapshot Requests,IReadOnlyDictionary<long,CoreDispatchRef> CoreRefs)> ReadWithRefsAsync(CoreSnapshot session,CancellationToken ct)
  {
    await api.ValidateReadAuthorityAsync(session,ct);
    var rows=await new CoreRecordsReader(api,ids).PagesAsync(session,"dispatch/requests",arrayName:"requests",ct:ct);
    var scope=new CoreDataScope(session.Credentials.User.Id,session.TenantId??throw new CoreApiException("service_unavailable"));
    var map=await ids.MapAsync(scope,"dispatch_requests",rows.Select(r=>CoreRecordsReader.RequiredId(r,"id")),ct);
    var requests=rows.Select(r=>Map(r,map[CoreRecordsReader.RequiredId(r,"id")])).ToArray();
    // ToDictionary throws if two rows map to the same local id. PagesAsync has already rejected
    // duplicate remote ids.
    var refs=rows.ToDictionary(r=>map[CoreRecordsReader.RequiredId(r,"id")],Ref);
    await api.ValidateReadAuthorityAsync(session,ct);
    return(new RequestsSnapshot(requests,DateTimeOffset.UtcNow),refs);
  }
  public static CoreDispatchRef Ref(JsonElement row)
  {
    string? Str(string name)=>row.TryGetProperty(name,out var p)&&p.ValueKind==JsonValueKind.String?p.GetString():null;
    // Unlike CoreRecordsReader.Version, a missing, non-numeric or non-positive version becomes 0
    // here instead of throwing. A missing or empty status becomes NEW.
    return new(CoreRecordsReader.RequiredId(row,"id"),row.TryGetProperty("version",out var v)&&v.ValueKind==JsonValueKind.Number&&v.TryGetInt64(out var version)&&version>0?version:0,Str("status")is {Length:>0} s?s:"NEW",Str("assignedToId"),Str("assignmentStatus"),Str("orderId"),Str("apartment"));
  }
  public static OrderRequestRecord Map(JsonElement row,long localId)
  {
    string? S(string name)=>row.TryGetProperty(name,out var p)&&p.ValueKind==JsonValueKind.String?p.GetString():null;
    // Timestamps parse with the invariant culture and are read as UTC when they carry no offset.
    // Missing or unparsable values give null.
    DateTimeOffset? When(string name)=>DateTimeOffset.TryParse(S(name),CultureInfo.InvariantCulture,DateTimeStyles.AssumeUniversal,out var v)?v:null;
    // Missing createdAt or updatedAt fall back to the Unix epoch. The literal null arguments are
    // fields this mapping leaves unset.
    return new OrderRequestRecord(localId,S("clientName"),S("clientPhone"),S("address"),S("source"),S("note"),S("status")is {Length:>0} s?s:"NEW",null,S("assignedToId"),null,S("assignedById"),null,S("assignmentStatus"),S("assignmentComment"),When("assignmentUpdatedAt"),S("cancelReason"),When("createdAt")??DateTimeOffset.UnixEpoch,When("updatedAt")??DateTimeOffset.UnixEpoch,S("phoneMasked"));
  }
}
