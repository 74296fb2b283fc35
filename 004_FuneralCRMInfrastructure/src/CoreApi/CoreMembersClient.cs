/*
 * Manages a tenant's members through the core API. Every call first passes read authority and
 * requires canManageStaff on the organization. List rejects the whole response if any member is
 * malformed. Invite and Update check the requested grant with CoreMemberPolicy and always send
 * explicit permission mode. Update and SetActive also require that the caller may edit the target
 * member.
 */
using System.Text.Json;
using FuneralCRM.Application.CoreApi;

namespace FuneralCRM.Infrastructure.CoreApi;
public sealed class CoreMembersClient {
 private CoreApiClient api; public CoreMembersClient(CoreApiClient api){ this.api=api; }
 /// <summary>
 /// A snapshot with no organization is denied the same way as one lacking the permission.
 /// </summary>
 private async Task Check(CoreSnapshot snapshot,CancellationToken ct){await api.ValidateReadAuthorityAsync(snapshot,ct); var org=snapshot.Context.Organization; if(org==null||!org.Perms.Contains("canManageStaff"))throw new CoreApiException("permission_denied",403);}
 /// <summary>
 /// One bad member fails the whole list: its uid must parse as a Guid, its role must rank above
 /// zero, its perms must be known keys and its mode must be legacy or explicit.
 /// </summary>
 public async Task<CoreMember[]> List(CoreSnapshot snapshot,CancellationToken ct){await Check(snapshot,ct); var r=await api.RequestAsync<CoreMemberList>("/v1/tenants/"+snapshot.TenantId+"/members",null,null,snapshot,ct:ct);if(r.Members==null||r.Members.Any(m=>!Guid.TryParse(m.Uid,out _)||CoreMemberPolicy.Rank(m.Role)==0||m.Perms==null||m.Perms.Any(p=>!CoreMemberPolicy.Keys.Contains(p))||(m.PermissionMode!="legacy"&&m.PermissionMode!="explicit")))throw new CoreApiException("invalid_response");return r.Members;}
 /// <summary>
 /// The email is trimmed. The returned invite must match the tenant and use explicit mode, and its
 /// code must be exactly 43 letters, digits, '-' or '_'.
 /// </summary>
 public async Task<CoreMemberInvite> Invite(CoreSnapshot snapshot,string email,string role,string[] perms,CancellationToken ct){await Check(snapshot,ct);CoreMemberPolicy.ValidateGrant(snapshot.Context.Organization,role,perms);var r=await api.RequestAsync<CoreMemberInvite>("/v1/tenants/"+snapshot.TenantId+"/invites",HttpMethod.Post,new{email=email.Trim(),role,perms,permissionMode="explicit"},snapshot,ct:ct);if(r.TenantId!=snapshot.TenantId||r.Code is not {Length:43}||!r.Code.All(c=>char.IsAsciiLetterOrDigit(c)||c=='-'||c=='_')||r.PermissionMode!="explicit")throw new CoreApiException("invalid_response");return r;}
 public async Task Update(CoreSnapshot snapshot,CoreMember member,string role,string[] perms,CancellationToken ct){await Check(snapshot,ct);if(!CoreMemberPolicy.CanEdit(snapshot.Context.Organization,member))throw new CoreApiException("permission_denied",403);CoreMemberPolicy.ValidateGrant(snapshot.Context.Organization,role,perms);await api.RequestAsync<JsonElement>(Path(snapshot,member),HttpMethod.Patch,new{role,perms,permissionMode="explicit"},snapshot,ct:ct);}
 /// <summary>
 /// Only the active flag is sent, leaving role and perms untouched.
 /// </summary>
 public async Task SetActive(CoreSnapshot snapshot,CoreMember member,bool active,CancellationToken ct){await Check(snapshot,ct);if(!CoreMemberPolicy.CanEdit(snapshot.Context.Organization,member))throw new CoreApiException("permission_denied",403);await api.RequestAsync<JsonElement>(Path(snapshot,member),HttpMethod.Patch,new{active},snapshot,ct:ct);}
 /// <summary>
 /// The uid is checked again here because it is placed straight into the URL.
 /// </summary>
 private static string Path(CoreSnapshot snapshot,CoreMember member){if(!Guid.TryParse(member.Uid,out _))throw new CoreApiException("invalid_member");return "/v1/tenants/"+snapshot.TenantId+"/members/"+member.Uid;}
}
