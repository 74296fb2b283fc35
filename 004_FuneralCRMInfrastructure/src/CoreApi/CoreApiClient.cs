/*
 * Wraps every call to one fixed HTTPS REST API behind a shared CoreApiSession that holds the
 * signed-in credentials, a generation number and a lifetime token. Public methods take a session
 * snapshot, check it with the session before and usually after the request, and link the caller's
 * token with the snapshot's lifetime so that expiring the session cancels in-flight calls. All
 * JSON traffic ends in SendUriAsync, and binary downloads go through ReadBytesAsync. A 401 from a
 * session-bound call expires that snapshot before the error is rethrown. Login and restore publish
 * credentials only under the generation they started with.
 */
using FuneralCRM.Application.CoreApi;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Linq;

namespace FuneralCRM.Infrastructure.CoreApi;

/// <summary>
/// Holds no mutable state of its own; everything that changes between calls lives in Session, so
/// instances that share a session see the same sign-in.
/// </summary>
public sealed class CoreApiClient
{
    /// <summary>
    /// Web defaults give camelCase property names on write and case-insensitive matching on read,
    /// for both request bodies and responses.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;
    /// <summary>
    /// Marks a body whose bytes must go out unchanged as application/json, instead of being
    /// re-serialized.
    /// </summary>
    private sealed record ExactJson(byte[] Bytes);
    /// <summary>
    /// Marks an upload body sent verbatim under its own media type.
    /// </summary>
    private sealed record RawBody(byte[] Bytes,string ContentType);

    /// <summary>
    /// The session is shared state: every authenticated method reads its snapshot from it and
    /// reports validation, expiry and publishing back to it.
    /// </summary>
    public CoreApiClient(HttpClient http,CoreApiSession session){_http=http;Session=session;}
    public CoreApiSession Session{get;}
    /// <summary>
    /// Redirects are not followed and no cookie container is kept, so a 3xx comes back as a plain
    /// response and the bearer header is the only credential sent.
    /// </summary>
    public static HttpClientHandler CreateHttpHandler()=>new(){AllowAutoRedirect=false,UseCookies=false};
    /// <summary>
    /// Create an HttpClient using <see cref="CreateHttpHandler"/>, with a bounded global timeout.
    /// The default HttpClient request timeout is 100 seconds. We override it here so that
    /// authentication, restore, and data-loading requests cannot leave the app stuck indefinitely.
    /// </summary>
    public static HttpClient CreateHttpClient()=> new(CreateHttpHandler()) {
        Timeout = TimeSpan.FromSeconds(30)
    };
    /// <summary>
    /// Accepts only paths starting with "/v1/" that have no "..", query, fragment, percent,
    /// backslash or control character, then re-checks scheme, host and default port on the built
    /// Uri. Query pairs are escaped one by one and joined with "&amp;", so {filename: "a b"} is
    /// appended as "?filename=a%20b".
    /// </summary>
    public static Uri Endpoint(string path,IReadOnlyDictionary<string,string>? query=null){if(!path.StartsWith("/v1/",StringComparison.Ordinal)||path.Contains("..")||path.IndexOfAny(new[]{'?','#','%','\\'})>=0||path.Any(char.IsControl))throw new CoreApiException("invalid_url");var u=new Uri("https://service-portal.example/api"+path);if(u.Host!="service-portal.example"||u.Scheme!=Uri.UriSchemeHttps||!u.IsDefaultPort)throw new CoreApiException("invalid_url");return query==null?u:new Uri(u.AbsoluteUri+"?"+string.Join("&",query.Select(p=>Uri.EscapeDataString(p.Key)+"="+Uri.EscapeDataString(p.Value))));}
    /// <summary>
    /// Only the four listed page names produce a Uri; any other name throws invalid_url.
    /// </summary>
    public static Uri HostedPage(string name)=>name is "apply" or "join" or "activate" or "reset"?new Uri("https://service-portal.example/"+name):throw new CoreApiException("invalid_url");
    /// <summary>
    /// The attempt token from BeginAsync is linked into the login request, so the session can
    /// cancel this attempt. After publishing, the generation is read again and a mismatch throws
    /// stale_session. Once a token has been received, any failure clears the attempt and, if the
    /// token passes the shape check, logs it out on the server with no cancellation so cleanup is
    /// not cut short. The original exception is then rethrown.
    /// </summary>
    public async Task<CoreContext> LoginAsync(string email,string password,CancellationToken ct=default){var (generation,attempt)=await Session.BeginAsync(ct);using var linked=CancellationTokenSource.CreateLinkedTokenSource(ct,attempt);var login=await SendAsync<CoreLogin>("/v1/auth/login",HttpMethod.Post,new{email,password},null,linked.Token);try{await Session.PublishAsync(generation,new CoreCredentials(login.Token,login.ExpiresAt,login.User,"core-api-v1"),login.Context,ct);if((await Session.SnapshotAsync(ct)).Generation!=generation)throw new CoreApiException("stale_session");return login.Context;}catch{try{await Session.ClearAttemptAsync(generation);}catch{}if(login.Token!=null&&login.Token.Length==43&&login.Token.All(x=>char.IsAsciiLetterOrDigit(x)||x=='_'||x=='-')){try{await SendAsync<JsonElement>("/v1/auth/logout",HttpMethod.Post,null,login.Token,CancellationToken.None);}catch{}}throw;}}
    /// <summary>
    /// A restore reads the stored credentials and succeeds only if the server still knows the same
    /// user and the context can be opened. Any other result clears the stored session and returns
    /// null instead of throwing. A 401 or a 403, and stored credentials that fail validation (an
    /// expired session), are handled the same way, while other failures still
    /// propagate. Publishing under the restore's own generation keeps a restore that lost to a
    /// newer sign-in from overwriting it.
    /// </summary>
    public async Task<CoreContext?> RestoreAsync(CancellationToken ct=default){long generation;CoreCredentials? stored;try{(generation,_,stored)=await Session.BeginRestoreAsync(ct);}catch(CoreApiException e)when(e.Code=="invalid_credentials"){return null;}if(stored==null)return null;try{var me=await SendAsync<CoreMe>("/v1/me",HttpMethod.Get,null,stored.Token,ct);var updated=new CoreCredentials(stored.Token,me.ExpiresAt??stored.ExpiresAt,me.User,stored.Backend);if(me.User.Id!=stored.User.Id||!me.Context.CanOpen){await Session.ClearAttemptAsync(generation);return null;}await Session.PublishAsync(generation,updated,me.Context,ct);return me.Context;}catch(CoreApiException e) when(e.Status is 401 or 403){await Session.ClearAttemptAsync(generation);return null;}}
    /// <summary>
    /// The server's view must match the snapshot on user id, tenant, the permission stamp computed
    /// for the snapshot carrying the fresh context, and CanOpen. Any mismatch expires the snapshot
    /// and throws authority_changed with 403. On success the snapshot is validated and its expiry
    /// slid to the server's value.
    /// </summary>
    public async Task ValidateReadAuthorityAsync(CoreSnapshot snapshot,CancellationToken ct){var me=await RequestAsync<CoreMe>("/v1/me",session:snapshot,ct:ct);var after=snapshot with{Context=me.Context};if(me.User.Id!=snapshot.Credentials.User.Id||me.Context.Organization?.TenantId!=snapshot.TenantId||after.PermissionStamp!=snapshot.PermissionStamp||!me.Context.CanOpen){await Session.ExpireAsync(snapshot);throw new CoreApiException("authority_changed",403);}await Session.ValidateAsync(snapshot,ct);await Session.SlideAsync(snapshot,me.ExpiresAt,ct);}
    /// <summary>
    /// Uses the current snapshot when none is passed. The snapshot is validated before sending, and
    /// its lifetime is linked into the request token. A 401 expires exactly that snapshot before
    /// the exception propagates.
    /// </summary>
    public async Task<T> RequestAsync<T>(string path,HttpMethod? method=null,object? body=null,CoreSnapshot? session=null,IReadOnlyDictionary<string,string>? query=null,CancellationToken ct=default){var snapshot=session??await Session.SnapshotAsync(ct);await Session.ValidateAsync(snapshot,ct);using var request=CancellationTokenSource.CreateLinkedTokenSource(ct,snapshot.Lifetime);try{return await SendAsync<T>(path,method??HttpMethod.Get,body,snapshot.Credentials?.Token,request.Token,query);}catch(CoreApiException e) when(e.Status==401){await Session.ExpireAsync(snapshot);throw;}}
    /// <summary>
    /// Reads with GET when exactBody is null and writes with POST otherwise, sending the string's
    /// UTF-8 bytes unchanged. Only the OWNER of the snapshot's tenant passes, and that check runs
    /// after authority is revalidated. The snapshot is validated again before the result is
    /// returned.
    /// </summary>
    public async Task<JsonElement> SupplierApplicationAsync(CoreSnapshot expected,string? exactBody=null,CancellationToken ct=default){await ValidateReadAuthorityAsync(expected,ct);if(expected.TenantId==null||expected.Context.Organization?.Role!="OWNER")throw new CoreApiException("supplier_owner_required",403);using var request=CancellationTokenSource.CreateLinkedTokenSource(ct,expected.Lifetime);try{var result=await SendAsync<JsonElement>($"/v1/tenants/{expected.TenantId}/supplier-application",exactBody==null?HttpMethod.Get:HttpMethod.Post,exactBody==null?null:new ExactJson(Encoding.UTF8.GetBytes(exactBody)),expected.Credentials.Token,request.Token);await Session.ValidateAsync(expected,ct);return result;}catch(CoreApiException e) when(e.Status==401){await Session.ExpireAsync(expected);throw;}}
    /// <summary>
    /// Copies the bytes into an ExactJson body and posts them through RequestAsync, which handles
    /// validation and 401 expiry.
    /// </summary>
    public Task<JsonElement> RequestExactJsonAsync(string path,ReadOnlyMemory<byte> bytes,CoreSnapshot expected,CancellationToken ct = default)=>RequestAsync<JsonElement>(path,HttpMethod.Post,new ExactJson(bytes.ToArray()),expected,ct:ct);
    /// <summary>
    /// Authority is checked first, then the body must pass CoreCancellationReason.ExactValid. The
    /// reason id that check reports is what allows the 404 recovery below.
    /// </summary>
    public async Task<JsonElement> RequestCancellationAsync(string commandId,ReadOnlyMemory<byte> bytes,CoreSnapshot expected,CancellationToken ct=default){await ValidateReadAuthorityAsync(expected,ct);if(!CoreCancellationReason.ExactValid(bytes.Span,out var reasonId,out _))throw new CoreApiException("cancellation_reason_required",400);
        // A 404 on the append is treated as "maybe already recorded" only when a reason id exists.
        // The stored command is then read, and that history is returned as the result if it
        // matches the sent bytes exactly and carries the same reason. Otherwise the code is
        // cancellation_append_required. A 401 or 403 passes through unchanged, and non-API
        // failures become cancellation_history_unknown.
        try{return await RequestExactJsonAsync($"/v1/cancellation-commands/{commandId}",bytes,expected,ct);}catch(CoreApiException e)when(e.Status==404&&reasonId!=null){try{var history=await RequestAsync<JsonElement>($"/v1/cancellation-commands/{commandId}",session:expected,ct:ct);if(!CoreJsonExact.Match(history,bytes.Span)||!CoreCancellationReason.MatchesHistory(history,reasonId))throw new CoreApiException("cancellation_append_required");return history;}catch(CoreApiException x)when(x.Status is 401 or 403){throw;}catch(Exception x) when(x is not CoreApiException){throw new CoreApiException("cancellation_history_unknown");}}
    }
    /// <summary>
    /// The success callback hands each 2xx status and body to CoreCemeteryReceipt.ValidateHttp,
    /// with a flag saying whether this is a recovery call. This lets the receipt be checked inside
    /// SendUriAsync before the JSON is returned.
    /// </summary>
    public async Task<JsonElement> RequestDirectoryAsync(CoreDirectoryIntent intent,CoreSnapshot expected,string? recovery=null,CancellationToken ct=default){await ValidateReadAuthorityAsync(expected,ct);var success=new Action<int,JsonElement>((status,json)=>CoreCemeteryReceipt.ValidateHttp(intent,json,status,recovery!=null));using var request=CancellationTokenSource.CreateLinkedTokenSource(ct,expected.Lifetime);
        // A write goes to the intent's own path with its own method; a recovery asks the command
        // ledger for the outcome ("status") or appends a cancellation with the recovery body.
        var (uri,method,body)=recovery switch{null=>(Endpoint(intent.Path),new HttpMethod(intent.Method),(object?)new ExactJson(intent.BodyBytes())),"status"=>(Endpoint($"/v1/tenants/{intent.Scope.TenantId}/commands/{intent.CommandId}"),HttpMethod.Get,null),"cancel"=>(Endpoint($"/v1/cancellation-commands/{intent.CommandId}"),HttpMethod.Post,new ExactJson(intent.RecoveryBytes())),_=>throw new CoreApiException("invalid_recovery")};
        // The snapshot is validated after the write as well, so a session that changed while the
        // request ran does not return a result. A 401 expires the snapshot.
        try{var json=await SendUriAsync(uri,method,body,expected.Credentials.Token,request.Token,success);await Session.ValidateAsync(expected,ct);return json;}catch(CoreApiException e) when(e.Status==401){await Session.ExpireAsync(expected);throw;}}
    /// <summary>
    /// command.Validate runs before any authority comparison, so a malformed stored command throws
    /// its own error first.
    /// </summary>
    public async Task<JsonElement> RequestCatalogAsync(CoreCatalogStoredCommand stored,CoreSnapshot expected,string? recovery=null,CancellationToken ct=default){await ValidateReadAuthorityAsync(expected,ct);var command=stored.Command;command.Validate();
        // The stored command must still belong to this user and tenant and be within the rights the
        // session has now; a command frozen under other authority is never sent.
        if(expected.TenantId==null||command.Scope!=new CoreDataScope(expected.Credentials.User.Id,expected.TenantId))throw new CoreApiException("catalog_authority_changed");CoreCatalogExecutor.OperationRights(expected,command);
        // Mirrors the directory routing: the command's own path and method for a write, the tenant
        // command ledger for "status", and the cancellation ledger with recovery bytes for
        // "cancel". Any other recovery value throws invalid_recovery.
        var (uri,method,body)=recovery switch{null=>(Endpoint(command.Path),new HttpMethod(command.Method),(object?)new ExactJson(command.BodyBytes())),"status"=>(Endpoint($"/v1/tenants/{expected.TenantId}/commands/{command.CommandId}"),HttpMethod.Get,null),"cancel"=>(Endpoint($"/v1/cancellation-commands/{command.CommandId}"),HttpMethod.Post,new ExactJson(command.RecoveryBytes())),_=>throw new CoreApiException("invalid_recovery")};
        // Unlike the directory path, no success callback is passed, so the response is only
        // deserialized. The post-call validation and 401 expiry follow the same pattern.
        using var request=CancellationTokenSource.CreateLinkedTokenSource(ct,expected.Lifetime);try{var json=await SendUriAsync<JsonElement>(uri,method,body,expected.Credentials.Token,request.Token);await Session.ValidateAsync(expected,ct);return json;}catch(CoreApiException e) when(e.Status==401){await Session.ExpireAsync(expected);throw;}}
    /// <summary>
    /// A snapshot read that fails without cancellation counts as already signed out. Local
    /// authority validation starts alongside the server logout. A server "unauthorized" is ignored,
    /// and other remote errors are held until local state is settled. A failed local check clears
    /// the attempt and rethrows; otherwise the snapshot is expired and any held remote error is
    /// then thrown.
    /// </summary>
    public async Task LogoutAsync(CancellationToken ct=default){CoreSnapshot snapshot;try{snapshot=await Session.SnapshotAsync(ct);}catch(Exception)when(!ct.IsCancellationRequested){return;}if(snapshot.Credentials==null)return;var local=ValidateReadAuthorityAsync(snapshot,CancellationToken.None);Exception? remote=null;try{await SendAsync<JsonElement>("/v1/auth/logout",HttpMethod.Post,null,snapshot.Credentials.Token,ct);}catch(CoreApiException e)when(e.Code=="unauthorized"){}catch(Exception e){remote=e;}try{await local;}catch{try{await Session.ClearAttemptAsync(snapshot.Generation);}catch{}throw;}await Session.ExpireAsync(snapshot);if(remote!=null)throw remote;}
    /// <summary>
    /// Throws unauthorized with 401 when nobody is signed in. The local validation task is awaited
    /// in finally, so its outcome is observed even if the server delete fails. The snapshot is
    /// expired only after the delete and a final validation succeed.
    /// </summary>
    public async Task DeleteAccountAsync(string password,CancellationToken ct=default){var snapshot=await Session.SnapshotAsync(ct);if(snapshot.Credentials==null)throw new CoreApiException("unauthorized",401);var local=ValidateReadAuthorityAsync(snapshot,CancellationToken.None);try{await SendAsync<JsonElement>("/v1/me",HttpMethod.Delete,new{password},snapshot.Credentials.Token,ct);}finally{await local;}await Session.ValidateAsync(snapshot,ct);await Session.ExpireAsync(snapshot);}
    /// <summary>
    /// Fetches the current user document and lets CoreLegal decide from it whether consent is still
    /// required.
    /// </summary>
    public async Task<bool> ConsentRequiredAsync(CancellationToken ct=default)=>CoreLegal.ConsentRequired(await RequestAsync<JsonElement>("/v1/me",ct:ct));
    /// <summary>
    /// Posts the consent payload built by CoreLegal and discards the response body.
    /// </summary>
    public async Task RecordConsentAsync(CancellationToken ct=default)=>await RequestAsync<JsonElement>("/v1/me/consents",HttpMethod.Post,CoreLegal.ConsentPayload(),ct:ct);
    /// <summary>
    /// Reads the stored notification preferences and parses them into CorePushPreferences.
    /// </summary>
    public async Task<CorePushPreferences> PushPreferencesAsync(CancellationToken ct=default)=>CorePushPreferences.Parse(await RequestAsync<JsonElement>("/v1/me/notification-preferences",ct:ct));
    /// <summary>
    /// Sends the preferences with PUT and parses the server's reply, so the returned value is what
    /// the server stored, not the input.
    /// </summary>
    public async Task<CorePushPreferences> SavePushPreferencesAsync(CorePushPreferences value,CancellationToken ct=default)=>CorePushPreferences.Parse(await RequestAsync<JsonElement>("/v1/me/notification-preferences",HttpMethod.Put,value.Payload(),ct:ct));
    /// <summary>
    /// Sent without a token or session, because the user is not signed in. The email is trimmed
    /// first.
    /// </summary>
    public async Task RequestPasswordResetAsync(string email,CancellationToken ct=default)=>await SendAsync<JsonElement>("/v1/auth/password/forgot",HttpMethod.Post,new{email=email.Trim()},null,ct);
    /// <summary>
    /// The path must split into exactly seven parts. For example "/v1/tenants/T/files/G/content"
    /// gives an empty first part, a GUID at index 5, and a tenant at index 3 that must equal the
    /// snapshot's tenant, ignoring case. Otherwise it throws scope_mismatch.
    /// </summary>
    public async Task<byte[]> ReadPrivateImageAsync(string path,CancellationToken ct=default){var scope=await Session.SnapshotAsync(ct);await Session.ValidateAsync(scope,ct);var parts=path.Split('/');if(parts.Length!=7||parts[1]!="v1"||parts[2]!="tenants"||parts[4]!="files"||parts[6]!="content"||!Guid.TryParse(parts[5],out _)||scope.TenantId==null||!string.Equals(parts[3],scope.TenantId,StringComparison.OrdinalIgnoreCase))throw new CoreApiException("scope_mismatch");return await ReadImageAsync(scope,path,ct);}
    /// <summary>
    /// Builds the signature content route under the snapshot's tenant and reads it through the
    /// organization image path.
    /// </summary>
    public async Task<byte[]> ReadClientSignatureAsync(CoreSnapshot expected,string orderId,CancellationToken ct=default)=>await ReadOrganizationImageAsync(expected,$"client-signatures/{orderId}/content",ct);
    /// <summary>
    /// The path is always built under the snapshot's own tenant, so a caller cannot point it at
    /// another tenant. A snapshot without a tenant throws scope_mismatch.
    /// </summary>
    public async Task<byte[]> ReadOrganizationImageAsync(CoreSnapshot expected,string kind,CancellationToken ct=default){if(expected.TenantId==null)throw new CoreApiException("scope_mismatch");var path=$"/v1/tenants/{expected.TenantId}/{kind}";await Session.ValidateAsync(expected,ct);return await ReadImageAsync(expected,path,ct);}
    /// <summary>
    /// A filename is required and is trimmed before checks. It is rejected if it is a reserved
    /// device name (CON, PRN, COMn, LPTn with n 1–9), contains a forbidden or control character,
    /// ends in a dot or space, or exceeds 255 characters. Folder and category must be present, and
    /// only the listed media types are accepted. The query is copied into a new dictionary before
    /// sending.
    /// </summary>
    public async Task<JsonElement> UploadFileAsync(CoreSnapshot expected,IReadOnlyDictionary<string,string> query,string contentType,byte[] bytes,CancellationToken ct=default){var filename=query.TryGetValue("filename",out var n)&&!string.IsNullOrWhiteSpace(n)?n.Trim():throw new CoreApiException("invalid_filename");if(string.Equals(filename,"con",StringComparison.OrdinalIgnoreCase)||string.Equals(filename,"prn",StringComparison.OrdinalIgnoreCase)||(filename.Length==4&&(filename.StartsWith("com",StringComparison.OrdinalIgnoreCase)||filename.StartsWith("lpt",StringComparison.OrdinalIgnoreCase))&&(filename[^1]>='1'&&filename[^1]<='9'))||filename.IndexOfAny(['<','>',':','"','/','\\','|','?','*'])>=0||filename.Any(c=>char.IsControl(c)||"<>:\"/\\|?*".Contains(c))||filename.EndsWith('.')||filename.EndsWith(' ')||filename.Length>255)throw new CoreApiException("invalid_filename");if(!query.TryGetValue("folder",out var folder)||!query.TryGetValue("category",out var category))throw new CoreApiException("invalid_folder");if(contentType is not ("application/pdf" or "application/vnd.openxmlformats-officedocument.wordprocessingml.document" or "application/xml" or "text/xml" or "image/jpeg" or "image/png"))throw new CoreApiException("file_unsupported");await Session.ValidateAsync(expected,ct);using var request=CancellationTokenSource.CreateLinkedTokenSource(ct,expected.Lifetime);return await RequestAsync<JsonElement>($"/v1/tenants/{expected.TenantId}/files",HttpMethod.Post,new RawBody(bytes,contentType),expected,new Dictionary<string,string>(query),request.Token);}
    /// <summary>
    /// Sends the PDF as a raw body, with command id, filename and digest passed as query
    /// parameters; validation and 401 handling come from RequestAsync.
    /// </summary>
    public async Task<JsonElement> UploadOrderPdfAsync(CoreSnapshot expected,string filename,string commandId,string sha256,byte[] bytes,CancellationToken ct=default)=>await RequestAsync<JsonElement>($"/v1/tenants/{expected.TenantId}/order-pdfs",HttpMethod.Post,new RawBody(bytes,"application/pdf"),expected,new Dictionary<string,string>{["commandId"]=commandId,["filename"]=filename,["sha256"]=sha256},ct);
    /// <summary>
    /// After upload, CoreKnowledgeValidation checks the server's reply against the filename, media
    /// type and bytes that were sent. A mismatch throws even though the upload returned success.
    /// </summary>
    public async Task<JsonElement> UploadKnowledgeFileAsync(CoreSnapshot expected,string filename,string contentType,byte[] bytes,CancellationToken ct=default){await Session.ValidateAsync(expected,ct);using var request=CancellationTokenSource.CreateLinkedTokenSource(ct,expected.Lifetime);var result=await RequestAsync<JsonElement>($"/v1/tenants/{expected.TenantId}/knowledge/files",HttpMethod.Post,new RawBody(bytes,contentType),expected,new Dictionary<string,string>{["filename"]=filename},request.Token);CoreKnowledgeValidation.ValidateFile(result,filename,contentType,bytes);return result;}
    /// <summary>
    /// True only for a 404 whose error code is not_found, which separates a missing route from
    /// other 404 codes.
    /// </summary>
    public static bool OrganizationRouteMissing(CoreApiException e)=>e.Status==404&&e.Code=="not_found";
    /// <summary>
    /// Reads at most 64 KiB of the error body; anything larger, non-JSON, or without a non-blank
    /// string "error" property gives request_failed.
    /// </summary>
    private static async Task<string> ErrorCodeAsync(HttpResponseMessage response,CancellationToken ct){try{await using var stream=await response.Content.ReadAsStreamAsync(ct);using var buffer=new MemoryStream();var chunk=new byte[8192];int n;while((n=await stream.ReadAsync(chunk,ct))>0){if(buffer.Length+n>64*1024)return "request_failed";buffer.Write(chunk,0,n);}using var document=JsonDocument.Parse(buffer.ToArray());return document.RootElement.ValueKind==JsonValueKind.Object&&document.RootElement.TryGetProperty("error",out var e)&&e.ValueKind==JsonValueKind.String&&!string.IsNullOrWhiteSpace(e.GetString())?e.GetString()!:"request_failed";}catch(JsonException){return "request_failed";}}
    public async Task<byte[]> ReadOrderFileAsync(CoreSnapshot expected,string orderId,string fileId,CancellationToken ct=default){await Session.ValidateAsync(expected,ct);if(expected.TenantId==null)throw new CoreApiException("scope_mismatch");return await ReadBytesAsync(expected,CoreOrderFiles.ContentPath(expected.TenantId,orderId,fileId),t=>t.Equals("application/pdf",StringComparison.OrdinalIgnoreCase)||t.StartsWith("image/",StringComparison.OrdinalIgnoreCase),ct);}
    private Task<byte[]> ReadImageAsync(CoreSnapshot scope,string path,CancellationToken ct)=>ReadBytesAsync(scope,path,t=>t.StartsWith("image/",StringComparison.OrdinalIgnoreCase),ct);
    /// <summary>
    /// Reads headers first so that status and media type are checked before the body is read. A
    /// changed request Uri throws redirect_rejected, and a 401 expires the snapshot. Error bodies
    /// are read through ErrorCodeAsync. The body is read in 8 KiB chunks, and the running total may
    /// not pass 15 MiB. The snapshot is validated again before the bytes are returned.
    /// </summary>
    private async Task<byte[]> ReadBytesAsync(CoreSnapshot scope,string path,Func<string,bool> allowedType,CancellationToken ct){using var request=CancellationTokenSource.CreateLinkedTokenSource(ct,scope.Lifetime);using var message=new HttpRequestMessage(HttpMethod.Get,Endpoint(path));message.Headers.Authorization=new("Bearer",scope.Credentials.Token);using var response=await _http.SendAsync(message,HttpCompletionOption.ResponseHeadersRead,request.Token);var final=response.RequestMessage?.RequestUri;if(final!=null&&final!=message.RequestUri)throw new CoreApiException("redirect_rejected");if(response.StatusCode==HttpStatusCode.Unauthorized){await Session.ExpireAsync(scope);throw new CoreApiException("unauthorized",401);}if(!response.IsSuccessStatusCode)throw new CoreApiException(await ErrorCodeAsync(response,request.Token),(int)response.StatusCode);var contentType=response.Content.Headers.ContentType?.MediaType;if(contentType==null||!allowedType(contentType))throw new CoreApiException("invalid_response");await using var stream=await response.Content.ReadAsStreamAsync(request.Token);using var buffer=new MemoryStream();var chunk=new byte[8192];int n;while((n=await stream.ReadAsync(chunk,request.Token))>0){if(buffer.Length+n>15*1024*1024)throw new CoreApiException("response_too_large");buffer.Write(chunk,0,n);}await Session.ValidateAsync(scope,ct);return buffer.ToArray();}
    /// <summary>
    /// Builds the Uri through Endpoint, so every path-based call gets the same path checks, and
    /// passes no success validator.
    /// </summary>
    private async Task<T> SendAsync<T>(string path,HttpMethod method,object? body,string? token,CancellationToken ct,IReadOnlyDictionary<string,string>? query=null)=>await SendUriAsync<T>(Endpoint(path,query),method,body,token,ct,null);
    /// <summary>
    /// The whole body is buffered, up to 16 MiB, before the status is looked at, so error and
    /// success share one read. A non-success status throws the string "error" property, or
    /// request_failed if there is none. On success, a null result throws invalid_response, and the
    /// optional validator sees the status and value before return. A JsonException from parsing or
    /// the validator also becomes invalid_response.
    /// </summary>
    private async Task<T> SendUriAsync<T>(Uri endpoint,HttpMethod method,object? body,string? token,CancellationToken ct,Action<int,T>? validateSuccess=null){using var request=new HttpRequestMessage(method,endpoint);if(token!=null)request.Headers.Authorization=new("Bearer",token);if(body is ExactJson j){request.Content=new ByteArrayContent(j.Bytes);request.Content.Headers.ContentType=new("application/json");}else if(body is RawBody raw){request.Content=new ByteArrayContent(raw.Bytes);request.Content.Headers.ContentType=new(raw.ContentType);}else if(body!=null)request.Content=new StringContent(JsonSerializer.Serialize(body,Json),Encoding.UTF8,"application/json");using var response=await _http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,ct);var final=response.RequestMessage?.RequestUri;if(final!=null&&final!=request.RequestUri)throw new CoreApiException("redirect_rejected");await using var stream=await response.Content.ReadAsStreamAsync(ct);using var buffer=new MemoryStream();var chunk=new byte[8192];int n;while((n=await stream.ReadAsync(chunk,ct))>0){if(buffer.Length+n>16*1024*1024)throw new CoreApiException("response_too_large");buffer.Write(chunk,0,n);}if(!response.IsSuccessStatusCode){var error="request_failed";try{using var document=JsonDocument.Parse(buffer.ToArray());if(document.RootElement.ValueKind==JsonValueKind.Object&&document.RootElement.TryGetProperty("error",out var e)&&e.ValueKind==JsonValueKind.String)error=e.GetString()!;}catch(JsonException){}throw new CoreApiException(error,(int)response.StatusCode);}try{var value=JsonSerializer.Deserialize<T>(buffer.ToArray(),Json)??throw new CoreApiException("invalid_response");validateSuccess?.Invoke((int)response.StatusCode,value);return value;}catch(JsonException){throw new CoreApiException("invalid_response");}}
}
