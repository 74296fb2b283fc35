/*
 * Holds one signed-in session against the core API: credentials and organization context live in
 * memory, are mirrored in a credential store, and every change is serialized by a single
 * semaphore. Each sign-in or restore starts with Advance, which bumps a generation counter,
 * cancels the previous lifetime token and drops state, so the generation returned by BeginAsync or
 * BeginRestoreAsync must be handed back to PublishAsync. Request code takes a CoreSnapshot, then
 * checks it, slides its expiry or expires it; each of these rejects or ignores snapshots from an
 * older generation.
 */
namespace FuneralCRM.Application.CoreApi;
using System.Security.Cryptography;using System.Text;using System.Text.Json;
public sealed record CoreMe(CoreUser User,CoreContext Context,DateTimeOffset? ExpiresAt=null);
public sealed class CoreApiException:Exception{public CoreApiException(string code,int? status=null):base(code){Code=code;Status=status;CoreLegal.NoteFailure(code,status);}public string Code{get;}public int? Status{get;}}
/// <summary>
/// PermissionStamp sorts Perms ordinally, so the same set in another order hashes identically;
/// CacheStamp changes whenever the token or any of those context fields changes. When the context
/// cannot open, TenantId is null and Scope ends with an empty segment.
/// </summary>
public sealed record CoreSnapshot(long Generation,CoreCredentials Credentials,CoreContext Context,CancellationToken Lifetime){public string? TenantId=>Context.CanOpen?Context.Organization?.TenantId:null;public string CacheStamp=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Credentials.Token+":"+PermissionStamp)));public string PermissionStamp=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new{Context.State,Context.Organization?.Role,Perms=Context.Organization?.Perms.Order(StringComparer.Ordinal).ToArray(),Service=Context.Organization?.Service,Country=Context.Organization?.Country}))));public string Scope=>"core-api-v1/"+Credentials.User.Id+"/"+TenantId;}
public sealed class CoreApiSession
{
    public event Action? SessionEnded;
    /// <summary>
    /// Handler exceptions are swallowed so a failing subscriber cannot abort Advance or
    /// PublishAsync while the gate is held.
    /// </summary>
    void NotifyEnded(){try{SessionEnded?.Invoke();}catch{}}
    ICoreCredentialStore store;readonly SemaphoreSlim gate=new(1,1);long generation;CancellationTokenSource lifetime=new();CoreCredentials? credentials;CoreContext? context;
    public CoreApiSession(ICoreCredentialStore store)=>this.store=store;
    /// <summary>
    /// Runs only under the gate. Cancelling the old token signals work bound to earlier snapshots
    /// to stop; SessionEnded fires only when credentials were actually present.
    /// </summary>
    void Advance(){var had=credentials is not null;generation++;lifetime.Cancel();lifetime.Dispose();lifetime=new();credentials=null;context=null;if(had)NotifyEnded();}
    public async Task<(long Generation,CancellationToken Lifetime)> BeginAsync(CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        // The returned generation is the value PublishAsync later expects.
        try{Advance();await store.ClearAsync(ct);return(generation,lifetime.Token);}
        finally{gate.Release();}
    }
    public async Task<(long Generation,CancellationToken Lifetime,CoreCredentials? Credentials)> BeginRestoreAsync(CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        // Stored credentials that fail validation are wiped from the store before the error
        // propagates; an empty store yields null credentials with a fresh generation.
        try{Advance();var value=await store.ReadAsync(ct);if(value is not null)
            try{Validate(value);}catch(CoreApiException){await store.ClearAsync(ct);throw;}return(generation,lifetime.Token,value);}
        finally{gate.Release();}
    }
    public async Task PublishAsync(long expected,CoreCredentials value,CoreContext next,CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            // Any Begin, Expire or Clear since this attempt started has moved the generation, so
            // its result is refused.
            if(expected!=generation)throw new CoreApiException("stale_session");
            Validate(value);
            ValidateContext(next);
            // The store is written before memory, so a failed write leaves the in-memory session
            // unchanged.
            await store.WriteAsync(value,ct);
            // True only when an earlier context had an organization whose TenantId differs from
            // the new one; a first publish never raises SessionEnded.
            var tenant=context?.Organization is{ } old&&old.TenantId!=next.Organization?.TenantId;
            credentials=value;context=next;
            if(tenant)NotifyEnded();
        }
        finally{gate.Release();}
    }
    public async Task<CoreSnapshot> SnapshotAsync(CancellationToken ct=default)
    {
        await gate.WaitAsync(ct);
        // Validate rechecks expiry, so a session past ExpiresAt throws invalid_credentials instead
        // of yielding a snapshot.
        try{if(credentials is null||context is null)throw new CoreApiException("unauthorized");Validate(credentials);return new(generation,credentials,context,lifetime.Token);}
        finally{gate.Release();}
    }
    public async Task ValidateAsync(CoreSnapshot snapshot,CancellationToken ct=default)
    {
        await gate.WaitAsync(ct);
        try{if(snapshot.Generation!=generation||credentials is null)throw new CoreApiException("stale_session");Validate(credentials);}
        finally{gate.Release();}
    }
    public async Task ExpireAsync(CoreSnapshot snapshot)
    {
        await gate.WaitAsync();
        // No cancellation token is used, so the clear cannot be abandoned midway; a snapshot from
        // an older generation changes nothing.
        try{if(snapshot.Generation!=generation)return;Advance();await store.ClearAsync(CancellationToken.None);}
        finally{gate.Release();}
    }
    public async Task ClearAttemptAsync(long expected)
    {
        await gate.WaitAsync();
        try{if(expected!=generation)return;Advance();await store.ClearAsync(CancellationToken.None);}
        finally{gate.Release();}
    }
    public async Task ClearAsync()=>await BeginAsync(CancellationToken.None);
    /// <summary>
    /// Only a future server time replaces ExpiresAt; null or a past time returns the value
    /// unchanged.
    /// </summary>
    public static CoreCredentials Slide(CoreCredentials value,DateTimeOffset? server)=>server is{ } at&&at>DateTimeOffset.UtcNow?value with{ExpiresAt=at}:value;
    public async Task SlideAsync(CoreSnapshot snapshot,DateTimeOffset? server,CancellationToken ct=default)
    {
        await gate.WaitAsync(ct);
        // The token comparison stops a snapshot taken before a re-publish in the same generation
        // from sliding newer credentials; an unchanged expiry skips the store write.
        try{if(snapshot.Generation!=generation||credentials is null||credentials.Token!=snapshot.Credentials.Token)return;var next=Slide(credentials,server);if(next.ExpiresAt==credentials.ExpiresAt)return;await store.WriteAsync(next,ct);credentials=next;}
        finally{gate.Release();}
    }
    /// <summary>
    /// The token must be exactly 43 ASCII letters, digits, '_' or '-'. A null ExpiresAt passes,
    /// since comparing null with a date is false.
    /// </summary>
    static void Validate(CoreCredentials c){if(c is null||c.User is null||c.Token is null||c.Backend!="core-api-v1"||c.Token.Length!=43||c.Token.Any(x=>!char.IsAsciiLetterOrDigit(x)&&x!='_'&&x!='-')||!Guid.TryParse(c.User.Id,out _)||c.ExpiresAt<=DateTimeOffset.UtcNow)throw new CoreApiException("invalid_credentials");}
    static void ValidateContext(CoreContext c)
    {
        if(c is null||string.IsNullOrWhiteSpace(c.State))throw new CoreApiException("invalid_context");
        // Other states only need a non-blank State; organization checks apply to ready and
        // read_only.
        if(c.State is "ready"or"read_only")
        {
            var o=c.Organization;
            var roles=new[]{"OWNER","ADMIN","MANAGER","AGENT","EMPLOYEE","WORKER"};
            var perms=new[]{"canSeeClientPhone","canSeeFinancials","canManageKb","canUseAts","canListenRecordings","canEditSizeGroups","canAssignWorkers","canManageSalary","canManageCatalog","canManageStaff","canManageBilling"};
            if(!c.CanOpen||o is null||!Guid.TryParse(o.TenantId,out _)||o.TenantName is null||!roles.Contains(o.Role)||o.Perms is null||o.Perms.Any(p=>!perms.Contains(p))||(!o.Service.SeatsLimit.HasValue||o.Service.SeatsLimit.Value<1)||o.Service.Status is not("trial"or"active"or"grace"or"past_due"or"suspended"))throw new CoreApiException("invalid_context");
            // Write access is accepted only for trial, active or grace status and an EndsAt not
            // yet passed; a null EndsAt sets no end.
            if(o.Service.CanWrite&&(o.Service.Status is not("trial"or"active"or"grace")||(o.Service.EndsAt is{ } end&&end<=DateTimeOffset.UtcNow)))throw new CoreApiException("invalid_context");
        }
    }
}
