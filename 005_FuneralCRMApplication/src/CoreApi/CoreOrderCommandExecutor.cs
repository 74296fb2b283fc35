/*
 * Moves order commands through a persisted intent lifecycle: it queues them, sends them, cancels
 * them and settles them against server receipts. Each public method takes a session snapshot,
 * validates the caller's context, and links its cancellation token to the session lifetime. Work
 * on one order is serialized through a shared per-order semaphore, and the stored intent is
 * re-read under that lock. Every state change goes through SaveAsync, a compare-exchange on the
 * store with session checks on both sides. Receipts from sending, status lookups and cancellation
 * are validated the same way, then turned into Confirmed or Cancelled.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using FuneralCRM.Application.Presentation;

namespace FuneralCRM.Application.CoreApi;

public sealed class CoreOrderCommandExecutor(CoreApiSession session, ICoreOrderIntentStore store, ICoreOrderCommandTransport transport, ICoreOrderConfirmationObserver? confirmedObserver=null)
{
    /// <summary>
    /// The gates are static, so they are shared by every executor in the process. The key joins the
    /// user and tenant directory key with the order id, so commands for the same order run one at a
    /// time.
    /// </summary>
    static readonly ConcurrentDictionary<string,SemaphoreSlim> Gates=new();
    public async Task<CoreOrderIntent> PrepareAsync(PresentationContext context,string orderId,string commandId,string operation,ReadOnlyMemory<byte> body,CancellationToken ct=default)
    {
        // Context, authority, write access and phone permission are all checked before the intent
        // is stored. A failure at any step leaves nothing enqueued.
        var snapshot=await session.SnapshotAsync(ct); context.Validate(snapshot);
        using var linked=CancellationTokenSource.CreateLinkedTokenSource(ct,snapshot.Lifetime);
        await transport.ValidateAuthorityAsync(snapshot,linked.Token);
        RequireWrite(snapshot,operation);
        var intent=CoreOrderIntent.Create(new CoreDataScope(snapshot.Credentials.User.Id,snapshot.TenantId),orderId,commandId,operation,body.Span);
        CoreCheckoutSchema.RequireIntentPhonePermission(intent,snapshot.Context.Organization!.Role,snapshot.Context.Organization.Perms);
        var saved=await store.EnqueueAsync(intent,linked.Token);
        // The session is checked again after enqueueing, so a session that ended during the save
        // surfaces as an error.
        await session.ValidateAsync(snapshot,ct); return saved;
    }
    /// <summary>Requests cancellation of an unresolved command and resolves it against the server.</summary>
    public async Task<CoreOrderIntent> CancelAsync(PresentationContext context,string commandId,CancellationToken ct=default)
    {
        var snapshot=await session.SnapshotAsync(ct); context.Validate(snapshot);
        var scope=new CoreDataScope(snapshot.Credentials.User.Id,snapshot.TenantId);
        using var linked=CancellationTokenSource.CreateLinkedTokenSource(ct,snapshot.Lifetime); var token=linked.Token;
        // This first read only finds the order id for the gate key. The intent is read again once
        // the gate is held, because it may have changed in between.
        var initial=await store.GetAsync(scope,commandId,token) ?? throw new CoreApiException("intent_missing");
        var gate=Gates.GetOrAdd(scope.DirectoryKey+"/"+initial.OrderId,_=>new SemaphoreSlim(1,1));
        await gate.WaitAsync(token);
        try{
            await transport.ValidateAuthorityAsync(snapshot,token);
            var read=await store.GetAsync(scope,commandId,token) ?? throw new CoreApiException("intent_missing");
            // A command that is already resolved is returned unchanged.
            if(!read.Unresolved) return read;
            if(read.IsConvert) throw new CoreApiException("cancel_not_supported",409);
            // CancelRequested is saved only once, with the cancellation payload stored as Base64.
            // A repeated cancel skips this step and goes straight to resolving.
            var i=read; if(i.State!=CoreIntentState.CancelRequested)
                i=await SaveAsync(i,i with{State=CoreIntentState.CancelRequested,Revision=i.Revision+1,CancelBodyBase64=Convert.ToBase64String(i.CancellationBytes())},snapshot,token);
            return await ResolveCancellationAsync(i,snapshot,token,true);
        } finally { gate.Release(); }
    }
    /// <summary>
    /// Sends a queued command, or settles one whose earlier send has no known outcome. A command
    /// that was never sent goes out once; with <paramref name="retry"/> an unresolved command is
    /// first looked up on the server by its id and resent only if the server does not know it,
    /// so the same command is never applied twice.
    /// </summary>
    public async Task<CoreOrderIntent> ExecuteAsync(PresentationContext context,string commandId,bool retry=false,CancellationToken ct=default)
    {
        var snapshot=await session.SnapshotAsync(ct); context.Validate(snapshot);
        var scope=new CoreDataScope(snapshot.Credentials.User.Id,snapshot.TenantId);
        using var linked=CancellationTokenSource.CreateLinkedTokenSource(ct,snapshot.Lifetime); var token=linked.Token;
        var initial=await store.GetAsync(scope,commandId,token) ?? throw new CoreApiException("intent_missing");
        var gate=Gates.GetOrAdd(scope.DirectoryKey+"/"+initial.OrderId,_=>new SemaphoreSlim(1,1));
        await gate.WaitAsync(token);
        try{
            await transport.ValidateAuthorityAsync(snapshot,token);
            var intent=await store.GetAsync(scope,commandId,token) ?? throw new CoreApiException("intent_missing");
            if(!intent.Unresolved) return intent;
            // A cancellation already asked for is settled only through the cancel path.
            if(intent.State==CoreIntentState.CancelRequested) return await ResolveCancellationAsync(intent,snapshot,token,false);
            if(intent.State!=CoreIntentState.Pending)
            {
                // An earlier attempt may have reached the server: its status decides, and only a
                // command the server does not know is sent again, and only on an explicit retry.
                var status=await transport.StatusAsync(snapshot,intent.CommandId,token); await session.ValidateAsync(snapshot,ct);
                if(String(status,"state")!="unknown") return await SettleAsync(intent,status,snapshot,token);
                if(!retry) return intent;
            }
            RequireWrite(snapshot,intent.Operation);
            CoreCheckoutSchema.RequireIntentPhonePermission(intent,snapshot.Context.Organization!.Role,snapshot.Context.Organization.Perms);
            // Unknown is stored before the request, so a crash mid-send leaves a record that the
            // command may have gone out.
            intent=await SaveAsync(intent,intent with{State=CoreIntentState.Unknown,Attempts=intent.Attempts+1,Revision=intent.Revision+1,LastError=null},snapshot,token);
            JsonElement receipt;
            try{ receipt=await transport.SendAsync(snapshot,intent,token); }
            catch(CoreApiException e) when(e.Status is >= 400 and < 500 and not 401)
            {
                // The server refused the command outright, so it did not apply.
                return await SaveAsync(intent,intent with{State=e.Status is 409 or 412?CoreIntentState.Conflict:CoreIntentState.Rejected,Revision=intent.Revision+1,LastError=e.Code},snapshot,token);
            }
            await session.ValidateAsync(snapshot,ct);
            return await SettleAsync(intent,receipt,snapshot,token);
        } finally { gate.Release(); }
    }
    /// <summary>Applies a send or status receipt; an "unknown" receipt leaves the intent as it is.</summary>
    async Task<CoreOrderIntent> SettleAsync(CoreOrderIntent intent,JsonElement receipt,CoreSnapshot snapshot,CancellationToken ct)
    {
        // An "unknown" receipt leaves the intent unchanged for a later attempt.
        var state=String(receipt,"state");
        if(state=="unknown") return intent;
        // A receipt must name this order and say applied or cancelled. An applied receipt must
        // also carry a version greater than BaseVersion: with BaseVersion 7, version 7 throws
        // invalid_receipt and version 8 gives Confirmed.
        if(String(receipt,"entityId")!=intent.OrderId || (state!="applied"&&state!="cancelled") || (state=="applied"&&Version(receipt)<=intent.BaseVersion))
            throw new CoreApiException("invalid_receipt");
        return await SaveAsync(intent,intent with{State=state=="applied"?CoreIntentState.Confirmed:CoreIntentState.Cancelled,Revision=intent.Revision+1,ReceiptJson=receipt.GetRawText(),LastError=null},snapshot,ct);
    }
    async Task<CoreOrderIntent> ResolveCancellationAsync(CoreOrderIntent intent,CoreSnapshot snapshot,CancellationToken ct,bool send)
    {
        // The status is checked first, so a command the server already settled is never cancelled
        // a second time.
        var receipt=await transport.StatusAsync(snapshot,intent.CommandId,ct); await session.ValidateAsync(snapshot,ct);
        if(String(receipt,"state")=="unknown")
        {
            // When called from ExecuteAsync (send false), an unknown status returns without
            // contacting the server. The cancel path checks operation rights but not writability,
            // so a read-only service can still cancel.
            if(!send) return intent; RequireOperationRights(snapshot,intent.Operation);
            CoreCheckoutSchema.RequireIntentPhonePermission(intent,snapshot.Context.Organization!.Role,snapshot.Context.Organization.Perms);
            receipt=await transport.CancelAsync(snapshot,intent,ct); await session.ValidateAsync(snapshot,ct);
        }
        var state=String(receipt,"state");
        if(state=="unknown") return intent;
        // An applied state here means the original command took effect, so the intent becomes
        // Confirmed rather than Cancelled.
        if(String(receipt,"entityId")!=intent.OrderId || (state!="applied"&&state!="cancelled") || (state=="applied"&&Version(receipt)<=intent.BaseVersion))
            throw new CoreApiException("invalid_receipt");
        return await SaveAsync(intent,intent with{State=state=="applied"?CoreIntentState.Confirmed:CoreIntentState.Cancelled,Revision=intent.Revision+1,ReceiptJson=receipt.GetRawText(),LastError=null},snapshot,ct);
    }
    async Task<CoreOrderIntent> SaveAsync(CoreOrderIntent old,CoreOrderIntent replacement,CoreSnapshot snapshot,CancellationToken ct)
    {
        // The compare-exchange fails when the stored intent no longer equals old, and this
        // surfaces as intent_changed. The session is checked before and after the write.
        await session.ValidateAsync(snapshot,ct); if(!await store.CompareExchangeAsync(old,replacement,ct)) throw new CoreApiException("intent_changed"); await session.ValidateAsync(snapshot,ct);
        // The observer runs only after a successful save to Confirmed. Any exception it throws is
        // caught, so the saved state is still returned.
        if(confirmedObserver!=null&&replacement.State==CoreIntentState.Confirmed)
            try{await confirmedObserver.ConfirmedAsync(snapshot,replacement,ct);}catch(Exception){}
        return replacement;
    }
    /// <summary>Checks the role and writability captured in the session snapshot.</summary>
    static void RequireWrite(CoreSnapshot snapshot,string operation){
        // A missing organization in the snapshot is reported as service_unavailable.
        var org=snapshot.Context.Organization ?? throw new CoreApiException("service_unavailable");
        if(!org.Service.CanWrite) throw new CoreApiException("service_read_only");
        RequireOperationRights(snapshot,operation);
    }
    static void RequireOperationRights(CoreSnapshot snapshot,string operation)
    {
        var org=snapshot.Context.Organization ?? throw new CoreApiException("service_unavailable");
        // The role is compared exactly as stored, without trimming or changing case.
        if(org.Role is not "OWNER" and not "ADMIN" and not "MANAGER" and not "AGENT" and not "EMPLOYEE")
            throw new CoreApiException("forbidden",403);
        // Operations starting with "payments" also need the canSeeFinancials permission.
        if(operation.StartsWith("payments",StringComparison.Ordinal)&&!org.Perms.Contains("canSeeFinancials"))
            throw new CoreApiException("forbidden",403);
        // Operations ending in "/void" are limited to OWNER and ADMIN.
        if(operation.EndsWith("/void",StringComparison.Ordinal)&&org.Role is not "OWNER" and not "ADMIN")
            throw new CoreApiException("forbidden",403);
    }
    /// <summary>
    /// Returns null when the receipt is not an object, lacks the key, or holds a non-string value.
    /// </summary>
    static string? String(JsonElement value,string key)=>value.ValueKind==JsonValueKind.Object&&value.TryGetProperty(key,out var v)&&v.ValueKind==JsonValueKind.String?v.GetString():null;
    /// <summary>
    /// A version that is missing, not a number, or outside the Int32 range makes the receipt
    /// invalid.
    /// </summary>
    static int Version(JsonElement value)=>value.ValueKind==JsonValueKind.Object&&value.TryGetProperty("version",out var v)&&v.ValueKind==JsonValueKind.Number&&v.TryGetInt32(out var i)
        ? i : throw new CoreApiException("invalid_receipt");
}
