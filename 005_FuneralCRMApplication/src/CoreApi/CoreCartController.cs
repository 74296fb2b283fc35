/*
 * Runs checks and writes for a caller's Core order drafts: editing a draft, freezing it into a
 * checkout intent, and cloning a rejected one for correction. Each operation takes a session
 * snapshot and checks the context against it. It then links cancellation to the snapshot's
 * lifetime, checks transport authority and write rights, and checks the session again after the
 * store call. UpdateAsync and FreezeAsync run one at a time through a shared semaphore. Callers
 * who cannot see protected fields get projected drafts, and their edits keep the stored protected
 * form fields and client phone.
 */
using FuneralCRM.Application.Presentation;

namespace FuneralCRM.Application.CoreApi;

/// <summary>Single writer for Core-owned draft and intent mutations.</summary>
public sealed class CoreCartController
{
    /// <summary>
    /// Held for the whole body of UpdateAsync and FreezeAsync; CorrectRejectedAsync does not take
    /// it.
    /// </summary>
    readonly SemaphoreSlim gate = new(1, 1);
    readonly CoreApiSession session;
    readonly ICoreOrderDraftStore drafts;
    readonly ICoreOrderCommandTransport transport;

    public CoreCartController(CoreApiSession session, ICoreOrderDraftStore drafts, ICoreOrderCommandTransport transport)
    {
        this.session = session; this.drafts = drafts; this.transport = transport;
    }

    public async Task<CoreOrderDraft> UpdateAsync(PresentationContext context, string orderId,
        Func<CoreOrderDraft, CoreOrderDraft> change, CancellationToken ct = default)
    {
        await gate.WaitAsync(ct);
        try
        {
            var snapshot = await session.SnapshotAsync(ct);
            context.Validate(snapshot);
            // Store and transport calls stop when either the caller cancels or the snapshot's
            // lifetime ends.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, snapshot.Lifetime);
            await transport.ValidateAuthorityAsync(snapshot, linked.Token);
            RequireWrite(context); var scope = new CoreDataScope(context.UserId, context.TenantId);
            // With no stored draft, editing starts from revision 0 with empty text and no lines.
            var current = (await drafts.ReadDraftAsync(scope, orderId, linked.Token)) ??
                new CoreOrderDraft(scope, orderId, 0, "", Array.Empty<CoreDraftLine>());
            bool canProtected = CoreCheckoutSchema.CanSeeProtected(context.ServerRole, context.Permissions);
            // The change only sees the projected view, and the revision is set to stored plus one
            // whatever it returns: stored revision 4 is saved as 5.
            var n = change(current.Project(canProtected)) with { Revision = current.Revision + 1 };
            if (!canProtected)
            {
                // Despite the name, this keeps only the caller's non-protected fields; it is null
                // when the changed draft has no form.
                var protectedFields = n.Form?.Fields
                    .Where(p => !CoreCheckoutSchema.Protected(p.Key)).ToDictionary(p => p.Key, p => p.Value);
                if (current.Form is { } previous)
                {
                    // If the caller dropped the form but one is stored, start from the effective
                    // form, then copy back every stored protected field.
                    protectedFields ??= n.EffectiveForm().Fields
                        .Where(p => !CoreCheckoutSchema.Protected(p.Key)).ToDictionary(p => p.Key, p => p.Value);
                    foreach (var p in previous.Fields.Where(p => CoreCheckoutSchema.Protected(p.Key))) protectedFields[p.Key] = p.Value;
                }
                // The client phone always reverts to the stored value for these callers.
                n = n with { ClientPhone = current.ClientPhone, Form = protectedFields is null ? null : new CoreCheckoutRawForm(protectedFields) };
            }
            // Stops the change delegate from moving the draft to another user, tenant or order.
            if (n.Scope != scope || n.OrderId != orderId) throw new CoreApiException("scope_mismatch");
            // The revision read at the start goes to the store next to the incremented draft.
            var saved = await drafts.SaveDraftAsync(n, current.Revision, linked.Token);
            // Uses the caller's token, not the linked one.
            await session.ValidateAsync(snapshot, ct);
            return saved.Project(canProtected);
        }
        finally { gate.Release(); }
    }

    public async Task<CoreOrderIntent> FreezeAsync(PresentationContext context, CoreOrderDraft draft, string commandId, CancellationToken ct = default)
    {
        await gate.WaitAsync(ct);
        try
        {
            var snapshot = await session.SnapshotAsync(ct); context.Validate(snapshot);
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, snapshot.Lifetime);
            await transport.ValidateAuthorityAsync(snapshot, linked.Token);
            RequireWrite(context);
            // The draft must belong to the caller's user and tenant.
            if (draft.Scope != new CoreDataScope(context.UserId, context.TenantId)) throw new CoreApiException("scope_mismatch");
            var intent = await drafts.FreezeCheckoutAsync(draft.Scope, draft.OrderId, draft.Revision, commandId, linked.Token,
                CoreCheckoutSchema.CanSeeProtected(context.ServerRole, context.Permissions));
            await session.ValidateAsync(snapshot, ct); return intent;
        }
        finally { gate.Release(); }
    }

    public async Task<CoreOrderDraft> CorrectRejectedAsync(PresentationContext context, CoreOrderDraft draft, CancellationToken ct = default)
    {
        var snapshot = await session.SnapshotAsync(ct); context.Validate(snapshot);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, snapshot.Lifetime);
        await transport.ValidateAuthorityAsync(snapshot, linked.Token);
        RequireWrite(context);
        if (draft.Scope != new CoreDataScope(context.UserId, context.TenantId)) throw new CoreApiException("scope_mismatch");
        // Only a frozen draft can be cloned; the clone gets a new GUID.
        var correction = await drafts.CloneRejectedDraftAsync(draft.Scope, draft.OrderId,
            draft.FrozenCommandId ?? throw new CoreApiException("draft_missing"), Guid.NewGuid().ToString(), linked.Token);
        await session.ValidateAsync(snapshot, ct);
        return correction.Project(CoreCheckoutSchema.CanSeeProtected(context.ServerRole, context.Permissions));
    }

    static void RequireWrite(PresentationContext context)
    {
        // Checked before the role, so a read-only service fails even for allowed roles.
        if (!context.Service.CanWrite) throw new CoreApiException("service_read_only");
        if (context.ServerRole is not ("OWNER" or "ADMIN" or "MANAGER" or "AGENT" or "EMPLOYEE"))
            throw new CoreApiException("forbidden", 403);
    }
}
