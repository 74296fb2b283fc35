/*
 * Keeps per-scope directory drafts, and the commands built from them, in one encrypted journal
 * file that is read and rewritten whole under a lock on every call. Drafts are edited with
 * revision-checked saves. FreezeAsync turns a draft into a command, and ReopenAsync unfreezes it
 * only after that command fails. EnqueueAsync accepts a ready-made command only when the domain
 * has no draft or a frozen one. Command states then advance through CompareExchangeAsync. Every
 * public method goes through Locked, which loads and checks the journal, runs a delegate returning
 * a result and a changed flag, and saves only when that flag is set.
 */
using System.Collections.Concurrent; using FuneralCRM.Application.CoreApi; using FuneralCRM.Persistence.Authentication; using System.Text.Json;
namespace FuneralCRM.Persistence.CoreApi;
public sealed class CoreDirectoryIntentStore:ICoreDirectoryIntentStore,ICoreDirectoryDraftStore{
  /// <summary>
  /// One in-process semaphore per journal path, shared by all instances so two stores over the same
  /// root still serialize; entries are never removed.
  /// </summary>
  private static readonly ConcurrentDictionary<string,SemaphoreSlim> Gates=new();
  /// <summary>
  /// The protector encrypts and decrypts the whole serialized journal; directory is the root made
  /// absolute once.
  /// </summary>
  private ISessionDataProtector protector;private readonly string directory;
  public CoreDirectoryIntentStore(string root,ISessionDataProtector protector){this.protector=protector;directory=Path.GetFullPath(root);}
  /// <summary>
  /// Drafts may deserialize as null when the stored JSON lacks it; Locked replaces that with an
  /// empty dictionary before any action runs.
  /// </summary>
  private sealed record Journal(CoreDataScope Scope,Dictionary<string,CoreDirectoryIntent> Intents,Dictionary<string,CoreDirectoryDraft> Drafts=null);
  public Task<IReadOnlyList<CoreDirectoryDraft>> ListDraftsAsync(CoreDataScope scope,CancellationToken ct)=>Locked(scope,j=>(j.Drafts.Values.ToArray() as IReadOnlyList<CoreDirectoryDraft>,false),ct);
  public Task<CoreDirectoryDraft> ReadDraftAsync(CoreDataScope scope,string domain,CancellationToken ct)=>Locked(scope,j=>(j.Drafts.GetValueOrDefault(domain),false),ct);
  /// <summary>
  /// Optimistic concurrency: the stored revision (0 when no draft exists) must equal
  /// expectedRevision, and the new draft must carry exactly one more, so a first save passes 0 and
  /// revision 1. Base fields may not change here; that is ReplaceBaseAsync's job.
  /// </summary>
  public Task<CoreDirectoryDraft> SaveDraftAsync(CoreDirectoryDraft draft,long expectedRevision,CancellationToken ct){draft.Validate();return Locked(draft.Scope,j=>{var old=j.Drafts.GetValueOrDefault(draft.Domain);if((old?.Revision??0)!=expectedRevision||draft.Revision!=expectedRevision+1)throw new CoreApiException("draft_conflict");if(old?.FrozenCommandId!=null||draft.FrozenCommandId!=null||j.Intents.Values.Any(i=>i.Domain==draft.Domain&&i.Unresolved))throw new CoreApiException("draft_frozen");if(old!=null&&(old.BaseVersion!=draft.BaseVersion||old.ClientBase!=draft.ClientBase||old.DeceasedBase!=draft.DeceasedBase||old.CemeteryBase!=draft.CemeteryBase))throw new CoreApiException("directory_base_mismatch");j.Drafts[draft.Domain]=draft;return(draft,true);},ct);}
  /// <summary>
  /// Freezing is idempotent: a draft already frozen returns its existing command without a write,
  /// even when expectedRevision is stale. Otherwise the new command is stored and the draft's
  /// revision rises by one, so later saves must use the bumped value.
  /// </summary>
  public Task<CoreDirectoryIntent> FreezeAsync(CoreDataScope scope,string domain,long expectedRevision,bool canPhone,string timezone,CancellationToken ct)=>Locked(scope,j=>{var d=j.Drafts.GetValueOrDefault(domain);if(d==null)throw new CoreApiException("draft_missing");if(d.FrozenCommandId is {} existing)return(j.Intents[existing],false);if(d.Revision!=expectedRevision)throw new CoreApiException("draft_conflict");if(j.Intents.Values.Any(i=>i.Domain==domain&&i.Unresolved))throw new CoreApiException("directory_intent_unresolved");var i=d.BuildIntent(canPhone,timezone);j.Intents.Add(i.CommandId,i);j.Drafts[domain]=d with{FrozenCommandId=i.CommandId,Revision=d.Revision+1};return(i,true);},ct);
  /// <summary>
  /// Unlike SaveDraftAsync, this accepts different base fields but requires an existing, unfrozen
  /// draft and a replacement that is not itself frozen.
  /// </summary>
  public Task<CoreDirectoryDraft> ReplaceBaseAsync(CoreDirectoryDraft replacement,long expectedRevision,CancellationToken ct){replacement.Validate();return Locked(replacement.Scope,j=>{var old=j.Drafts.GetValueOrDefault(replacement.Domain)??throw new CoreApiException("draft_missing");if(old.Revision!=expectedRevision||replacement.Revision!=expectedRevision+1||replacement.FrozenCommandId!=null)throw new CoreApiException("draft_conflict");if(old.FrozenCommandId!=null||j.Intents.Values.Any(i=>i.Domain==replacement.Domain&&i.Unresolved))throw new CoreApiException("draft_frozen");j.Drafts[replacement.Domain]=replacement;return(replacement,true);},ct);}
  /// <summary>
  /// Reopening is allowed only for the command this draft is frozen to, and only once that command
  /// ended as Rejected or Cancelled; any other state keeps the draft frozen.
  /// </summary>
  public Task<CoreDirectoryDraft> ReopenAsync(CoreDataScope scope,string domain,string commandId,long expectedRevision,CancellationToken ct)=>Locked(scope,j=>{var d=j.Drafts.GetValueOrDefault(domain)??throw new CoreApiException("draft_missing");if(d.Revision!=expectedRevision||d.FrozenCommandId!=commandId||!j.Intents.TryGetValue(commandId,out var i)||i.State is not(CoreDirectoryIntentState.Rejected or CoreDirectoryIntentState.Cancelled))throw new CoreApiException("draft_frozen");var replacement=d with{Revision=d.Revision+1,FrozenCommandId=null};j.Drafts[domain]=replacement;return(replacement,true);},ct);
  /// <summary>
  /// The shape checks run before taking the lock, so a malformed command fails without touching the
  /// file. The duplicate-CommandId check comes before the unresolved check, so resending the same
  /// payload returns the stored command, while a different payload under that id is a conflict.
  /// </summary>
  public Task<CoreDirectoryIntent> EnqueueAsync(CoreDirectoryIntent intent,CancellationToken ct){intent.Validate();if(intent.State!=CoreDirectoryIntentState.Prepared||intent.Revision!=1||intent.Attempts!=0||intent.RecoveryBodyBase64!=null)throw new CoreApiException("invalid_intent_state");return Locked(intent.Scope,j=>{var draft=j.Drafts.GetValueOrDefault(intent.Domain);if(draft!=null&&draft.FrozenCommandId==null)throw new CoreApiException("draft_requires_atomic_freeze");if(j.Intents.TryGetValue(intent.CommandId,out var old)){if(!old.SamePayload(intent))throw new CoreApiException("intent_payload_conflict");return(old,false);}if(j.Intents.Values.Any(i=>i.Domain==intent.Domain&&i.Unresolved))throw new CoreApiException("directory_intent_unresolved");j.Intents.Add(intent.CommandId,intent);return(intent,true);},ct);}
  /// <summary>
  /// Returns null when the command id is not in the journal.
  /// </summary>
  public Task<CoreDirectoryIntent> GetAsync(CoreDataScope scope,string commandId,CancellationToken ct)=>Locked(scope,j=>(j.Intents.GetValueOrDefault(commandId),false),ct);
  /// <summary>
  /// Sorted by CreatedAt so callers see commands in creation order rather than dictionary order.
  /// </summary>
  public Task<IReadOnlyList<CoreDirectoryIntent>> ListAsync(CoreDataScope scope,CancellationToken ct)=>Locked(scope,j=>(j.Intents.Values.OrderBy(i=>i.CreatedAt).ToArray() as IReadOnlyList<CoreDirectoryIntent>,false),ct);
  /// <summary>
  /// A step leaves an unresolved command and never returns to Prepared; Attempts grows by one only
  /// on a new send (Unknown) and never otherwise. A recovery body, once set, can never change. If
  /// the stored command no longer equals old, nothing is written and false is returned, so callers
  /// reread and retry. Applying (or a cemetery proposal accepted as Pending) drops the draft frozen
  /// to this command.
  /// </summary>
  public Task<bool> CompareExchangeAsync(CoreDirectoryIntent old,CoreDirectoryIntent next,CancellationToken ct){old.Validate();next.Validate();var attempt=next.Attempts==old.Attempts+1;if(!old.Unresolved||!old.SamePayload(next)||old.CreatedAt!=next.CreatedAt||next.Revision!=old.Revision+1||next.State==CoreDirectoryIntentState.Prepared||(attempt?next.State!=CoreDirectoryIntentState.Unknown:next.Attempts!=old.Attempts)||(old.RecoveryBodyBase64!=null&&old.RecoveryBodyBase64!=next.RecoveryBodyBase64))throw new CoreApiException("invalid_intent_transition");return Locked(old.Scope,j=>{if(j.Intents.GetValueOrDefault(old.CommandId)!=old)return(false,false);j.Intents[old.CommandId]=next;if(next.State is CoreDirectoryIntentState.Applied or CoreDirectoryIntentState.Pending&&j.Drafts.GetValueOrDefault(next.Domain)?.FrozenCommandId==next.CommandId)j.Drafts.Remove(next.Domain);return(true,true);},ct);}
  /// <summary>
  /// Example of the attempt rule: with old Attempts 2, next Attempts 3 must be Unknown, Attempts 2
  /// may be any non-Prepared state, and Attempts 4 is rejected. The stored command must also be
  /// equal to old under !=, otherwise false is returned without writing.
  /// </summary>
  async Task<T> Locked<T>(CoreDataScope scope,Func<Journal,(T,bool)>action,CancellationToken ct){var dir=scope.DirectoryUnder(directory);Directory.CreateDirectory(dir);var file=Path.Combine(dir,"directory-intents.v1.bin");var gate=Gates.GetOrAdd(file,_=>new(1,1));await gate.WaitAsync(ct);try{FileStream? held=null;for(var i=0;held==null;i++)try{held=new FileStream(file+".lock",FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}catch(IOException)when(i<100){await Task.Delay(50,ct);}using var _lock=held;var j=new Journal(scope,[],[]);if(File.Exists(file)){if(new FileInfo(file).Length>64<<20)throw new CoreApiException("directory_intent_corrupt");try{j=JsonSerializer.Deserialize<Journal>(await protector.UnprotectAsync(await File.ReadAllBytesAsync(file,ct),ct))??throw new CoreApiException("directory_intent_corrupt");if(j.Scope!=scope||j.Intents==null)throw new CoreApiException("directory_intent_corrupt");j=j with{Drafts=j.Drafts??new()};
// Load-time checks: each key must match its record's id, every record must belong to this scope, a
// frozen draft must point to a command of the same domain, and at most one unresolved command may
// exist per domain. Saving writes a uniquely named temp file, flushes it to disk, and moves it
// over the journal, so a crash leaves either the old or the new file; the finally removes any
// leftover temp.
foreach(var row in j.Drafts){row.Value.Validate();if(row.Key!=row.Value.Domain||row.Value.Scope!=scope||(row.Value.FrozenCommandId!=null&&(!j.Intents.TryGetValue(row.Value.FrozenCommandId,out var frozen)||frozen.Domain!=row.Key)))throw new CoreApiException("directory_intent_corrupt");}foreach(var row in j.Intents){row.Value.Validate();if(row.Key!=row.Value.CommandId||row.Value.Scope!=scope)throw new CoreApiException("directory_intent_corrupt");}if(j.Intents.Values.Where(i=>i.Unresolved).GroupBy(i=>i.Domain).Any(g=>g.Count()>1))throw new CoreApiException("directory_intent_corrupt");}catch(JsonException){throw new CoreApiException("directory_intent_corrupt");}}ct.ThrowIfCancellationRequested();var (result,changed)=action(j);if(changed){var encrypted=await protector.ProtectAsync(JsonSerializer.SerializeToUtf8Bytes(j),ct);if(encrypted.Length>64<<20)throw new CoreApiException("directory_intent_full");var temp=file+"."+Guid.NewGuid().ToString("N")+".tmp";try{await using(var output=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){await output.WriteAsync(encrypted,ct);await output.FlushAsync(ct);output.Flush(flushToDisk:true);}ct.ThrowIfCancellationRequested();File.Move(temp,file,overwrite:true);}finally{if(File.Exists(temp))File.Delete(temp);}}return result;}finally{gate.Release();}}
}
