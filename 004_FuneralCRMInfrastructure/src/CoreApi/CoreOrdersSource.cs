/*
 * Builds an orders snapshot for a session. It checks read authority, pages the tenant's "orders"
 * records through CoreRecordsReader, maps client ids to local ids, drops deleted rows and hides
 * prepaid amounts unless the user has the canSeeFinancials permission. Authority is checked again
 * after reading, so a snapshot is returned only if the session still passes at the end.
 */
namespace FuneralCRM.Infrastructure.CoreApi;
using System.Linq;
using FuneralCRM.Application.CoreApi;

public sealed class CoreOrdersSource(CoreApiClient api, ICoreOpaqueIds ids) : ICoreOrdersSource {
 public async Task<CoreOrdersSnapshot> ReadAsync(CoreSnapshot session, CancellationToken ct) {
  await api.ValidateReadAuthorityAsync(session,ct);
  var rows=await new CoreRecordsReader(api,ids).RecordsAsync(session,"orders","orders",ct);
  var scope=new CoreDataScope(session.Credentials.User.Id,session.TenantId??throw new CoreApiException("service_unavailable"));
  var clients=await ids.MapAsync(scope,"clients",rows.Where(r=>r.Text("clientId")is not null).Select(r=>CoreRecordsReader.RequiredId(r.Data,"clientId")),ct);
  var o=session.Context.Organization;var phone=CoreCheckoutSchema.CanSeeProtected(o.Role,o.Perms);var money=o.Perms.Contains("canSeeFinancials");
  // A row is dropped if its deleted flag is set or its status is DELETED. Rows without a clientId
  // get a null client and skip the lookup.
  var orders=rows.Where(r=>!r.Flag("deleted")&& r.Text("status")!="DELETED").Select(r=>new CoreOrder(r,r.Text("clientId")is null?null:clients[r.Text("clientId")!],r.Cents("totalPrice"),!money?null:r.Cents("prepaidAmount"))).ToArray();
  await api.ValidateReadAuthorityAsync(session,ct);
  return new CoreOrdersSnapshot(orders,phone,money,DateTimeOffset.UtcNow);
 }
}
