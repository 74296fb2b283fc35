/*
 * Sends knowledge edits and deletions to the core API as commands held in a store. A send
 * validates the draft and checks edit rights through /v1/me. Then, under a single-slot semaphore,
 * it prepares a command, begins an attempt, issues PUT or DELETE, checks the receipt and removes
 * the command. PendingAsync exposes whatever command the store still holds for the user and
 * tenant.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using FuneralCRM.Application.CoreApi;

namespace FuneralCRM.Infrastructure.CoreApi;
public sealed class CoreKnowledgeWrites {
 private CoreApiClient api; private readonly ICoreKnowledgeCommandStore store; private readonly SemaphoreSlim gate;
 /// <summary>
 /// The semaphore belongs to this instance, so it serializes only sends made through the same
 /// object. Without a store argument, commands are kept in memory.
 /// </summary>
 public CoreKnowledgeWrites(CoreApiClient api,ICoreKnowledgeCommandStore? commandStore=null){this.api=api;store=commandStore??new CoreMemoryKnowledgeCommandStore();gate=new SemaphoreSlim(1,1);}
 /// <summary>
 /// Commands are keyed by user id plus tenant, and a scope without a tenant throws scope_mismatch.
 /// </summary>
 private static CoreDataScope Key(CoreSnapshot scope)=>new(scope.Credentials.User.Id,scope.TenantId??throw new CoreApiException("scope_mismatch"));
 public async Task<CoreKnowledgeCommand?> PendingAsync(CoreSnapshot scope,CancellationToken ct){await api.Session.ValidateAsync(scope,ct);var result=await store.GetAsync(Key(scope),ct);await api.Session.ValidateAsync(scope,ct);return result;}
 public async Task<bool> CanEditAsync(CoreSnapshot scope,CancellationToken ct){await api.ValidateReadAuthorityAsync(scope,ct);var me=await api.RequestAsync<JsonElement>("/v1/me",null,null,scope,ct:ct);var op=me.TryGetProperty("platformOperator",out var o)&&o.ValueKind==JsonValueKind.True;await api.Session.ValidateAsync(scope,ct);return CoreKnowledgeEditing.CanEdit(scope.Context.Organization?.Role,scope.Context.Organization?.Service.CanWrite==true,op);}
 public Task SaveAsync(CoreSnapshot scope,CoreKnowledgeDraft draft,CancellationToken ct)=>SendAsync(scope,draft,false,ct);
 public Task DeleteAsync(CoreSnapshot scope,CoreKnowledgeDraft draft,CancellationToken ct)=>SendAsync(scope,draft,true,ct);
 private async Task SendAsync(CoreSnapshot scope,CoreKnowledgeDraft draft,bool delete,CancellationToken ct){
  // A delete needs an existing record with a positive version, a known kind and an id of 1 to 128
  // letters, digits, underscores or hyphens.
  if(delete){if(draft.IsNew || draft.Version<=0 || !CoreKnowledgeEditing.Kinds.Contains(draft.Kind) || !Regex.IsMatch(draft.Id,"^[A-Za-z0-9_-]{1,128}$"))throw new CoreApiException("invalid_version");}else CoreKnowledgeEditing.Validate(draft);
  if(!await CanEditAsync(scope,ct))throw new CoreApiException("knowledge_edit_forbidden",403);
  await gate.WaitAsync(ct);
  // The path and body come from the command PrepareAsync returns, not the passed draft. The
  // receipt must echo the id and a higher version, so sending version 4 accepts 5 but rejects 4.
  // On failure the command is removed only when CanDiscardFirstFailure allows it.
  try{var key=Key(scope);var command=await store.PrepareAsync(key,CoreKnowledgeCommand.Create(draft,delete),ct);await api.Session.ValidateAsync(scope,ct);using var body=JsonDocument.Parse(command.Body);var frozen=command.Draft;var replay=await store.BeginAttemptAsync(key,command.CommandId,ct);try{var r=await api.RequestAsync<JsonElement>($"/v1/tenants/{scope.TenantId}/knowledge/{frozen.Kind}/{frozen.Id}",delete?HttpMethod.Delete:HttpMethod.Put,body.RootElement.Clone(),scope,ct:ct);if(!r.TryGetProperty("id",out var returned) || returned.GetString()!=frozen.Id || !r.TryGetProperty("version",out var version) || !version.TryGetInt64(out var next) || next<=frozen.Version || (delete && (!r.TryGetProperty("deleted",out var removed) || removed.ValueKind!=JsonValueKind.True)))throw new CoreApiException("invalid_knowledge_receipt");await store.RemoveAsync(key,command.CommandId,ct);}catch(CoreApiException x) when(CoreKnowledgeSettlement.CanDiscardFirstFailure(x,replay)){await store.RemoveAsync(key,command.CommandId,ct);throw;}
  }finally{gate.Release();}
 }
}
