/*
 * Makes the wire calls for relaying an order PDF: reading the order's current document revision,
 * uploading the file bytes, issuing the document by POST, and fetching proof of an issued file.
 * Every call except upload uses the order's document-issuances path.
 */
namespace FuneralCRM.Infrastructure.CoreApi;
using System.Text.Json;
using FuneralCRM.Application.CoreApi;

public sealed class CorePdfRelayWire(CoreApiClient api):ICorePdfRelayWire
{
 static string Path(CoreSnapshot s,string order)=>$"/v1/tenants/{s.TenantId}/orders/{order}/document-issuances";
 /// <summary>
 /// The response must be an object with exactly one property, currentRevision, holding an Int32
 /// from 0 to int.MaxValue - 1. Anything else throws invalid_document_receipt.
 /// </summary>
 public async Task<int> RevisionAsync(CoreSnapshot s,string orderId,CancellationToken ct)
 { CoreOrderIntent.Id(orderId);var root=await api.RequestAsync<JsonElement>(Path(s,orderId),session:s,ct:ct);if(root.ValueKind!=JsonValueKind.Object||root.EnumerateObject().Count()!=1||!root.TryGetProperty("currentRevision",out var r)||r.ValueKind!=JsonValueKind.Number||!r.TryGetInt32(out var n)||n<0||n==int.MaxValue)throw new CoreApiException("invalid_document_receipt");return n; }
 public Task<JsonElement> UploadAsync(CoreSnapshot s,CorePdfRelayPending p,CancellationToken ct)=>api.UploadOrderPdfAsync(s,p.Filename,p.UploadId,p.Sha256,p.Bytes,ct);
 /// <summary>
 /// The pending entry must carry a Revision. Without one, document_journal_corrupt is thrown while
 /// the body is built, so no request is sent.
 /// </summary>
 public Task<JsonElement> IssueAsync(CoreSnapshot s,CorePdfRelayPending p,CancellationToken ct)=>api.RequestAsync<JsonElement>(Path(s,p.OrderId),HttpMethod.Post,new{ clientMutationId=p.IssueId,baseRevision=p.Revision??throw new CoreApiException("document_journal_corrupt"),sourceFileId=p.FileId,type=p.Type},s,null,ct);
 /// <summary>
 /// A 404 returns null instead of throwing. Every other failure still propagates.
 /// </summary>
 public async Task<JsonElement?> ProofAsync(CoreSnapshot s,CorePdfRelayPending p,CancellationToken ct){try{return await api.RequestAsync<JsonElement>(Path(s,p.OrderId)+"/"+p.FileId,session:s,ct:ct);}catch(CoreApiException ex)when(ex.Status==404){return null;}}
}
