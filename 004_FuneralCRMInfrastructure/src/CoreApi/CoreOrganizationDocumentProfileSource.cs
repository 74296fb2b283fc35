/*
 * Reads and saves the tenant's organization document profile on one path. Reads can add a
 * /revisions/{n} suffix. Both calls check read authority before and after the request, so a result
 * comes back only when both checks pass.
 */
namespace FuneralCRM.Infrastructure.CoreApi;
using System.Net.Http;
using System.Text.Json;
using FuneralCRM.Application.CoreApi;

public sealed class CoreOrganizationDocumentProfileSource(CoreApiClient api){
 static string Path(CoreSnapshot snapshot)=>"/v1/tenants/"+snapshot.TenantId+"/documents/organization-profile";
 /// <summary>
 /// A revision of zero or less throws invalid_revision before any request is made. A null revision
 /// reads the current profile.
 /// </summary>
 public async Task<CoreOrganizationDocumentProfile> ReadAsync(CoreSnapshot snapshot,int? revision=null,CancellationToken ct=default){CoreDocumentProfileParser.Require(snapshot,false);if(revision is <= 0)throw new CoreApiException("invalid_revision");await api.ValidateReadAuthorityAsync(snapshot,ct);var root=await api.RequestAsync<JsonElement>(Path(snapshot)+(revision is null?"":$"/revisions/{revision}"),session:snapshot,ct:ct);var profile=CoreDocumentProfileParser.Parse(root,revision);await api.ValidateReadAuthorityAsync(snapshot,ct);return profile;}
 /// <summary>
 /// A command whose Scope differs from the snapshot's is refused before any request. The returned
 /// revision comes from parsing the receipt together with command.ExpectedRevision.
 /// </summary>
 public async Task<int> SaveAsync(CoreSnapshot snapshot,CoreDocumentProfileCommand command,CancellationToken ct=default){CoreDocumentProfileParser.Require(snapshot,true);if(command.Scope!=snapshot.Scope)throw new CoreApiException("scope_mismatch");await api.ValidateReadAuthorityAsync(snapshot,ct);var receipt=await api.RequestExactJsonAsync(Path(snapshot),command.CopyPayload(),snapshot,ct);var revision=CoreDocumentProfileParser.Receipt(receipt,command.ExpectedRevision);await api.ValidateReadAuthorityAsync(snapshot,ct);return revision;}
}
