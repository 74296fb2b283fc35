/*
 * Stages and sends Telegram settings saves, with a check that the bot token sent is the one first
 * entered. PrepareAsync validates a draft and builds the JSON save body. It stores a pending
 * record with the body's SHA-256 hash and keeps the body bytes in memory under "scope/commandId".
 * SendPendingAsync sends that body, or a body rebuilt from a re-entered token that must hash the
 * same, and settles the record on a definitive answer. ReconcileAsync asks the server about an
 * attempted command left open. ForgetSecrets zeroes every kept body and bumps an epoch, so a
 * PrepareAsync already running fails instead of storing a body afterwards.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
namespace FuneralCRM.Application.CoreApi;
public sealed class CoreTelegramConfigurationController
{
    /// <summary>
    /// Static, so it is shared by every controller instance: one single-slot semaphore per scope
    /// makes PrepareAsync calls for the same scope run one at a time.
    /// </summary>
    static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new();
    CoreApiSession session; ICoreTelegramConfigurationStore store; ICoreTelegramConfigurationWire wire;
    /// <summary>
    /// Keys in secrets are "scope/commandId"; cleanupEpoch counts ForgetSecrets calls and is read
    /// and changed only under memoryGate.
    /// </summary>
    readonly Dictionary<string, byte[]> secrets = new(); readonly object memoryGate = new(); long cleanupEpoch;
    public CoreTelegramConfigurationController(CoreApiSession session, ICoreTelegramConfigurationStore store, ICoreTelegramConfigurationWire wire) { this.session = session; this.store = store; this.wire = wire; }
    /// <summary>
    /// Shows the staged draft while a save is pending, otherwise the current server values.
    /// </summary>
    public static CoreTelegramConfigurationDraft DisplayDraft(CoreTelegramConfiguration current, CoreTelegramConfigurationPending pending) => pending?.Draft ?? new(current.Enabled, current.AdminsChatId, current.CrewChatId);
    public static bool CanEdit(CoreSnapshot s) { var o=s.Context.Organization; return o is not null && o.Role is "OWNER" or "ADMIN" or "MANAGER" && o.Service?.CanWrite == true; }
    /// <summary>
    /// A snapshot without a tenant id cannot address pending state and fails with scope_mismatch.
    /// </summary>
    static CoreDataScope Key(CoreSnapshot s) => new(s.Credentials.User.Id, s.TenantId ?? throw new CoreApiException("scope_mismatch"));
    async Task Guard(CoreSnapshot s, CancellationToken ct)
    {
        // A fresh snapshot must match the caller's scope and permission stamp, so a session that
        // changed during an earlier await is rejected before editing rights are checked.
        await session.ValidateAsync(s, ct); var c=await session.SnapshotAsync(ct); if(c.Scope!=s.Scope||c.PermissionStamp!=s.PermissionStamp) throw new CoreApiException("stale_session"); if(!CanEdit(s)) throw new CoreApiException("forbidden",403);
    }
    long Lease() { lock(memoryGate) return cleanupEpoch; }
    /// <summary>
    /// An epoch taken by Lease that no longer matches means ForgetSecrets ran in between.
    /// </summary>
    void CheckLease(long epoch, CancellationToken ct) { ct.ThrowIfCancellationRequested(); lock(memoryGate) if(epoch!=cleanupEpoch) throw new OperationCanceledException("Telegram editor closed", ct); }
    /// <summary>
    /// The epoch check and the write share one lock, so no body can land after a cleanup; a copy is
    /// kept because the caller zeroes its own array.
    /// </summary>
    void StoreBody(CoreSnapshot s, string id, byte[] body, long epoch, CancellationToken ct) { lock(memoryGate) { ct.ThrowIfCancellationRequested(); if(epoch!=cleanupEpoch) throw new OperationCanceledException("Telegram editor closed", ct); secrets[s.Scope+"/"+id]=body.ToArray(); } }
    public void ForgetSecrets() { lock(memoryGate) { cleanupEpoch++; foreach(var b in secrets.Values) CryptographicOperations.ZeroMemory(b); secrets.Clear(); } }
    public bool HasFrozenBody(CoreSnapshot s, CoreTelegramConfigurationPending pending) { lock(memoryGate) return secrets.ContainsKey(s.Scope+"/"+pending.CommandId); }
    /// <summary>
    /// Guard runs again after the network read so that a session change during the read is caught.
    /// </summary>
    public async Task<CoreTelegramConfiguration> ReadAsync(CoreSnapshot s, CancellationToken ct=default) { await Guard(s,ct); var value=await wire.ReadAsync(s,ct); await Guard(s,ct); ValidateReceipt(value); return value; }
    public async Task<CoreTelegramConfigurationPending> PendingAsync(CoreSnapshot s, CancellationToken ct=default)
    {
        await Guard(s,ct); return await store.ReadAsync(Key(s),ct);
    }
    public async Task<CoreTelegramConfigurationPending> PrepareAsync(CoreSnapshot s, int version, CoreTelegramConfigurationDraft draft, string? token, bool clearToken, CancellationToken ct=default)
    {
        var epoch=Lease(); await Guard(s,ct);
        // int.MaxValue is refused because the receipt must carry Version+1.
        if(version<0||version==int.MaxValue||(clearToken&&token is not null)) throw new CoreApiException("invalid_telegram_configuration");
        ValidateChat(draft.AdminsChatId); ValidateChat(draft.CrewChatId);
        // A token is 5–20 digits, a colon, then 20–100 letters, digits, underscores or hyphens.
        if(token is not null && !Regex.IsMatch(token,"^[0-9]{5,20}:[A-Za-z0-9_-]{20,100}$")) throw new CoreApiException("invalid_bot_token");
        var gate=Gates.GetOrAdd(s.Scope,_=>new SemaphoreSlim(1,1)); await gate.WaitAsync(ct);
        try
        {
            // Only one save may be pending per scope; a new one waits until the old one is
            // settled.
            if(await store.ReadAsync(Key(s),ct) is not null) throw new CoreApiException("telegram_configuration_pending");
            var current=await ReadAsync(s,ct);
            if(current.Version!=version) throw new CoreApiException("version_conflict",409);
            CheckLease(epoch,ct);
            // Token given means "replace", clearToken means "clear", neither means "preserve"; the
            // hash is filled in once the body exists.
            var pending=new CoreTelegramConfigurationPending(Guid.NewGuid().ToString(),version,draft,token is not null?"replace":clearToken?"clear":"preserve","",false,current.BotTokenConfigured);
            var body=Body(pending,token);
            try
            {
            pending=pending with {BodyHash=Hash(body)};
            // The record is written before the body is kept, so if a later step throws, the record
            // stays and sending it then needs the token re-entered.
            await store.WriteAsync(Key(s),pending,ct); await Guard(s,ct); StoreBody(s,pending.CommandId,body,epoch,ct); return pending;
            }
            finally { CryptographicOperations.ZeroMemory(body); }
        }
        finally { gate.Release(); }
    }
    /// <summary>
    /// Sends the pending save. The body kept in memory goes out as it was frozen; after a restart a
    /// replaced token must be entered again and must rebuild exactly that body. A definitive answer
    /// settles the pending record; an open one keeps it for a later resend or reconcile.
    /// </summary>
    public async Task<CoreTelegramConfiguration> SendPendingAsync(CoreSnapshot s, string? token, CancellationToken ct=default)
    {
        await Guard(s,ct);
        var pending=await store.ReadAsync(Key(s),ct) ?? throw new CoreApiException("telegram_configuration_missing");
        // The kept body is copied so the finally block's zeroing leaves it intact for a resend.
        byte[]? frozen; lock(memoryGate) frozen=secrets.TryGetValue(s.Scope+"/"+pending.CommandId,out var kept)?kept.ToArray():null;
        var body=frozen ?? Body(pending,token);
        try
        {
            // The body includes the commandId, so the hash ties it to this command; a different
            // re-entered token gives a different hash.
            if(Hash(body)!=pending.BodyHash) throw new CoreApiException("telegram_token_reentry_mismatch");
            await store.BeginAttemptAsync(Key(s),pending.CommandId,ct);
            CoreTelegramConfiguration value;
            // A non-definitive failure propagates with the record kept and the attempt recorded,
            // which leaves it for a resend or ReconcileAsync. A receipt that fails validation
            // likewise leaves the record.
            try { value=await wire.SaveAsync(s,body,ct); }
            catch(CoreApiException e) when(CoreMutationFailure.IsDefinitive(e)) { await SettleAsync(s,pending,ct); throw; }
            ValidateSettlement(value,pending);
            await SettleAsync(s,pending,ct);
            return value;
        }
        finally { CryptographicOperations.ZeroMemory(body); }
    }
    /// <summary>
    /// Settles a save that was sent but never answered: the server's record of the command says
    /// whether it was applied. Returns the configuration it produced, or null when nothing was
    /// settled as applied.
    /// </summary>
    public async Task<CoreTelegramConfiguration?> ReconcileAsync(CoreSnapshot s, CancellationToken ct=default)
    {
        await Guard(s,ct);
        // Commands never sent have nothing on the server to ask about, so only attempted records
        // are reconciled.
        if(await store.ReadAsync(Key(s),ct) is not { Attempted: true } pending) return null;
        var status=await wire.CommandAsync(s,pending.CommandId,ct);
        var state=status.ValueKind==JsonValueKind.Object&&status.TryGetProperty("state",out var value)&&value.ValueKind==JsonValueKind.String?value.GetString():null;
        // A missing or "unknown" state leaves the pending record for a later try; any other state
        // settles it.
        if(state is null or "unknown") return null;
        await SettleAsync(s,pending,ct);
        return state=="applied"?await ReadAsync(s,ct):null;
    }
    async Task SettleAsync(CoreSnapshot s, CoreTelegramConfigurationPending pending, CancellationToken ct) { await store.RemoveAsync(Key(s),pending.CommandId,ct); Forget(s,pending.CommandId); }
    static void ValidateSettlement(CoreTelegramConfiguration value, CoreTelegramConfigurationPending pending)
    {
        ValidateReceipt(value);
        // The expected token flag is true for replace, false for clear, and the stored previous
        // value for preserve; a null previous value fails.
        var expected=pending.SecretMode switch{"replace"=>true,"clear"=>false,"preserve"=>pending.PreviousBotTokenConfigured ?? throw new CoreApiException("invalid_receipt"),_=>throw new CoreApiException("invalid_receipt")};
        // For example, pending version 7 needs a receipt of version 8 with the same draft fields.
        if(pending.Version==int.MaxValue||value.Version!=pending.Version+1||value.Enabled!=pending.Draft.Enabled||value.AdminsChatId!=pending.Draft.AdminsChatId||value.CrewChatId!=pending.Draft.CrewChatId||value.BotTokenConfigured!=expected||(pending.SecretMode=="replace"&&!value.SecretStorageReady)) throw new CoreApiException("invalid_receipt");
    }
    void Forget(CoreSnapshot s, string id) { lock(memoryGate) if(secrets.Remove(s.Scope+"/"+id,out var b)) CryptographicOperations.ZeroMemory(b); }
    static byte[] Body(CoreTelegramConfigurationPending p, string? token)
    {
        JsonObject body=new(){{"commandId",p.CommandId},{"version",p.Version},{"enabled",p.Draft.Enabled},{"adminsChatId",p.Draft.AdminsChatId},{"crewChatId",p.Draft.CrewChatId}};
        // Only "replace" needs the token, so a restart loses it and forces re-entry; an unknown
        // mode is treated as corrupt.
        if(p.SecretMode=="replace") {if(string.IsNullOrEmpty(token))throw new CoreApiException("telegram_token_reentry_required");body["botToken"]=token;}
        else if(p.SecretMode=="clear") body["clearBotToken"]=true;
        else if(p.SecretMode!="preserve") throw new CoreApiException("telegram_configuration_corrupt");
        return JsonSerializer.SerializeToUtf8Bytes(body);
    }
    /// <summary>
    /// Uppercase hex SHA-256 of the exact body bytes.
    /// </summary>
    static string Hash(byte[] body) => Convert.ToHexString(SHA256.HashData(body));
    /// <summary>
    /// Null means no chat; otherwise an optional minus sign and 1–20 digits.
    /// </summary>
    static void ValidateChat(string? id) { if(id is not null && !Regex.IsMatch(id,"^-?[0-9]{1,20}$")) throw new CoreApiException("invalid_telegram_chat"); }
    static void ValidateReceipt(CoreTelegramConfiguration value) { if(value.Version<0) throw new CoreApiException("invalid_receipt"); ValidateChat(value.AdminsChatId); ValidateChat(value.CrewChatId); }
}
/// <summary>
/// Validate accepts a hyphenated GUID file id and one of six document types. The size must be 1
/// byte to 15 MiB (15,728,640 bytes) and the hash lowercase hex. The file name must be non-blank,
/// at most 200 UTF-8 bytes, free of control and path characters, and end in .pdf.
/// </summary>
public sealed record CoreTelegramDocument(string FileId,string Type,string Filename,string Sha256,long ByteSize)
{ public void Validate() { if(!Guid.TryParseExact(FileId,"D",out _)||!new[]{"contract","invoice","act","contract_signed","invoice_signed","act_signed"}.Contains(Type)||ByteSize is<1 or>15*1024*1024||!Regex.IsMatch(Sha256,"^[0-9a-f]{64}$")||string.IsNullOrWhiteSpace(Filename)||Encoding.UTF8.GetByteCount(Filename)>200||Filename.Any(c=>char.IsControl(c)||"<>:\"/\\|?*".Contains(c))||!Filename.EndsWith(".pdf",StringComparison.OrdinalIgnoreCase))throw new CoreApiException("invalid_document_receipt"); } }
