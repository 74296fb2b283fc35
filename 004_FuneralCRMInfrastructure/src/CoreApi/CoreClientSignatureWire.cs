/*
 * Moves client signatures between the app and the core API, and keeps one pending signature record
 * per order on disk. The wire uploads the PNG, then writes, reads and downloads the signature for
 * the session's tenant. The file store keeps one JSON file per order under a directory for the
 * data scope. It writes through a temporary file and reads any damaged or mismatched file as null.
 */
using System.Text.Json;
using FuneralCRM.Application.CoreApi;

namespace FuneralCRM.Infrastructure.CoreApi;

public sealed class CoreClientSignatureWire : ICoreClientSignatureWire
{
    private readonly CoreApiClient api; private readonly CoreSnapshot session;
    public CoreClientSignatureWire(CoreApiClient api,CoreSnapshot session){this.api=api;this.session=session;}
    /// <summary>
    /// Evaluated on each call, so a tenantless session fails with scope_mismatch when a request is
    /// made, not at construction.
    /// </summary>
    private string Tenant => session.TenantId ?? throw new CoreApiException("scope_mismatch");
    public Task<JsonElement> UploadAsync(IReadOnlyDictionary<string,string>query,byte[]png,CancellationToken ct)=>api.UploadFileAsync(session,query,"image/png",png,ct);
    public Task<JsonElement> PutAsync(string orderId,byte[]body,CancellationToken ct)=>api.RequestAsync<JsonElement>(CoreClientSignatureFlow.SignaturePath(Tenant,orderId),
        HttpMethod.Put,JsonSerializer.Deserialize<JsonElement>(body),session,null,ct);
    public Task<JsonElement> GetAsync(string orderId,CancellationToken ct)=>api.RequestAsync<JsonElement>(CoreClientSignatureFlow.SignaturePath(Tenant,orderId),null,null,session,null,ct);
    public Task<byte[]> ContentAsync(string orderId,CancellationToken ct)=>api.ReadClientSignatureAsync(session,orderId,ct);
}

public sealed class CoreClientSignatureFileStore : ICoreClientSignatureStore
{
    private readonly string dir;
    public CoreClientSignatureFileStore(string root,CoreDataScope scope){dir=Path.Combine(root,"client-signature",scope.DirectoryKey);Directory.CreateDirectory(dir);}
    /// <summary>
    /// The order id goes through CoreOrderIntent.Id before it becomes part of a file name.
    /// </summary>
    private string File(string orderId)
    {CoreOrderIntent.Id(orderId);return Path.Combine(dir,orderId+".json");}
    public CoreClientSignaturePending? Read(string orderId)
    {try{var row=JsonSerializer.Deserialize<CoreClientSignaturePending>(System.IO.File.ReadAllBytes(File(orderId)));
        // A record counts only if its OrderId matches the one asked for and both Sha256 and
        // UploadCommand are non-empty.
        return row is not null&&row.OrderId==orderId&&!string.IsNullOrEmpty(row.Sha256)&&!string.IsNullOrEmpty(row.UploadCommand)?row:null;
     }catch(Exception error)when(error is IOException or JsonException or UnauthorizedAccessException or NotSupportedException){return null;}}
    public void Write(CoreClientSignaturePending pending)
    {var path=File(pending.OrderId);var temp=path+".tmp";System.IO.File.WriteAllBytes(temp,JsonSerializer.SerializeToUtf8Bytes(pending));System.IO.File.Move(temp,path,true);}
    /// <summary>
    /// Clearing is best-effort; an IOException is ignored.
    /// </summary>
    public void Clear(string orderId){try{System.IO.File.Delete(File(orderId));}catch(IOException){}}
}
