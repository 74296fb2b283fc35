/*
 * Checks the caller's authority, then has the draft store save, freeze, rebase or reopen a
 * directory draft. Each public method gets a fresh snapshot through Authority and requires the
 * draft scope to match the caller's user and tenant. It runs the store call under a token that
 * also ends with the snapshot's lifetime, and validates the snapshot again afterwards.
 */
using FuneralCRM.Application.Presentation;
namespace FuneralCRM.Application.CoreApi;
public sealed class CoreDirectoryEditor
{
    /// <summary>
    /// This semaphore belongs to the instance and only SaveAsync takes it, so saves through one
    /// editor run one at a time while the other methods are never held.
    /// </summary>
    CoreApiSession session; ICoreDirectoryDraftStore store; ICoreDirectoryTransport transport; SemaphoreSlim gate = new(1, 1);
    public CoreDirectoryEditor(CoreApiSession session, ICoreDirectoryDraftStore store, ICoreDirectoryTransport transport) => (this.session, this.store, this.transport) = (session, store, transport);
    /// <summary>
    /// Every public method starts here, so a read-only service or any role outside these five
    /// cannot change drafts.
    /// </summary>
    async Task<CoreSnapshot> Authority(PresentationContext context, CancellationToken ct)
    {
        var snapshot = await session.SnapshotAsync(ct); context.Validate(snapshot); await transport.ValidateAuthorityAsync(snapshot, ct);
        if (!context.Service.CanWrite) throw new CoreApiException("service_read_only");
        if (context.ServerRole is not("OWNER" or "ADMIN" or "MANAGER" or "AGENT" or "EMPLOYEE")) throw new CoreApiException("forbidden", 403); return snapshot;
    }
    public async Task<CoreDirectoryDraft> SaveAsync(PresentationContext context, CoreDirectoryDraft draft, long expectedRevision, CancellationToken ct = default)
    {
        await gate.WaitAsync(ct); try { var snapshot = await Authority(context, ct); using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, snapshot.Lifetime); if (draft.Scope != new CoreDataScope(context.UserId, context.TenantId)) throw new CoreApiException("scope_mismatch");
        var current = await store.ReadDraftAsync(draft.Scope, draft.Domain, linked.Token);
        // When a stored draft exists, the caller must hold the same base version, and the stored
        // client, deceased and cemetery bases replace the incoming ones, so a plain save cannot
        // alter bases. With no stored draft, the incoming bases are kept.
        if (current is not null) { if (current.BaseVersion != draft.BaseVersion) throw new CoreApiException("directory_base_mismatch"); draft = draft with { ClientBase = current.ClientBase, DeceasedBase = current.DeceasedBase, CemeteryBase = current.CemeteryBase }; }
        // The form is projected by the phone permission before writing, and the saved draft is
        // projected again on return.
        var saved = await store.SaveDraftAsync(draft with { Form = draft.Form.Project(context.Permissions.Contains("canSeeClientPhone")) }, expectedRevision, linked.Token); await session.ValidateAsync(snapshot, ct); return saved.Project(context.Permissions.Contains("canSeeClientPhone")); } finally { gate.Release(); } }
    public async Task<CoreDirectoryIntent> FreezeAsync(PresentationContext context, CoreDirectoryDraft draft, CancellationToken ct = default)
    { var snapshot = await Authority(context, ct); using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, snapshot.Lifetime); if (draft.Scope != new CoreDataScope(context.UserId, context.TenantId)) throw new CoreApiException("scope_mismatch"); var intent = await store.FreezeAsync(draft.Scope, draft.Domain, draft.Revision, context.Permissions.Contains("canSeeClientPhone"), context.Country.Timezone, linked.Token); await session.ValidateAsync(snapshot, ct); return intent; }
    public async Task<CoreDirectoryDraft> ReplaceBaseAsync(PresentationContext context, CoreDirectoryDraft replacement, long expectedRevision, CancellationToken ct = default)
    { var snapshot = await Authority(context, ct); using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, snapshot.Lifetime); if (replacement.Scope != new CoreDataScope(context.UserId, context.TenantId)) throw new CoreApiException("scope_mismatch"); var draft = await store.ReplaceBaseAsync(replacement with { Form = replacement.Form.Project(context.Permissions.Contains("canSeeClientPhone")) }, expectedRevision, linked.Token); await session.ValidateAsync(snapshot, ct); return draft.Project(context.Permissions.Contains("canSeeClientPhone")); }
    /// <summary>
    /// Reopening needs the command id set at freeze time, and a draft without one fails with
    /// draft_missing before the store is called.
    /// </summary>
    public async Task<CoreDirectoryDraft> ReopenAsync(PresentationContext context, CoreDirectoryDraft draft, CancellationToken ct = default)
    { var snapshot = await Authority(context, ct); using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, snapshot.Lifetime); if (draft.Scope != new CoreDataScope(context.UserId, context.TenantId)) throw new CoreApiException("scope_mismatch"); var reopened = await store.ReopenAsync(draft.Scope, draft.Domain, draft.FrozenCommandId ?? throw new CoreApiException("draft_missing"), draft.Revision, linked.Token); await session.ValidateAsync(snapshot, ct); return reopened.Project(context.Permissions.Contains("canSeeClientPhone")); }
}
