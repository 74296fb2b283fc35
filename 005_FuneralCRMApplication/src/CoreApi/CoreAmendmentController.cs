/*
 * Exposes the amendment workflow for existing orders. Most public methods take a session snapshot
 * through Current and make one store or order-source call under a token that also cancels when
 * that snapshot's lifetime ends. They then re-validate the session before returning a
 * permission-filtered projection. Mutating calls ask for a write snapshot, which adds authority,
 * session, writable-service and role checks. Open, Rebind, Reload and RestoreCopy import a fresh
 * base from the order details source before calling the store, while command execution and
 * cancellation go straight to the executor.
 */
using FuneralCRM.Application.Presentation;
using System.Collections.Immutable;
using System.Threading;
namespace FuneralCRM.Application.CoreApi
{
    /// <summary>
    /// Read model for a saved amendment copy, whose draft CopiesAsync has already projected with
    /// the caller's protected-field and financial visibility.
    /// </summary>
    public sealed record CoreAmendmentCopyPresentation(string Id, string Reason, DateTimeOffset CreatedAt, string CommandId, CoreAmendmentView View);
    public sealed class CoreAmendmentController
    {
        private CoreApiSession session;
        private ICoreAmendmentStore store;
        /// <summary>
        /// Holds the transport argument; this class uses it only for the authority check on write
        /// snapshots.
        /// </summary>
        private ICoreOrderCommandTransport verifier;
        private ICoreOrderDetailsSource source;
        private CoreOrderCommandExecutor commands;
        public CoreAmendmentController(CoreApiSession session, ICoreAmendmentStore store, ICoreOrderCommandTransport transport, ICoreOrderDetailsSource source, CoreOrderCommandExecutor commands) { (this.session, this.store, verifier, this.source, this.commands) = (session, store, transport, source, commands); }
        /// <summary>
        /// Resolves the session snapshot and checks it against the presentation context; with write
        /// set it adds the checks below before returning the same snapshot.
        /// </summary>
        private async Task<CoreSnapshot> Current(PresentationContext context, CancellationToken ct, bool write = false)
        {
            CoreSnapshot s = await session.SnapshotAsync(ct); context.Validate(s);
            // Authority and session checks run first, so they can fail before the role is
            // examined; any role outside OWNER, ADMIN, MANAGER, AGENT and EMPLOYEE is refused even
            // when the service can write.
            if (write) { await verifier.ValidateAuthorityAsync(s, ct); CoreAmendmentBase.RequireSession(s); if (!s.Context.Organization.Service.CanWrite || s.Context.Organization.Role is not "OWNER" and not "ADMIN" and not "MANAGER" and not "AGENT" and not "EMPLOYEE") throw new CoreApiException("service_read_only"); }
            return s;
        }
        /// <summary>
        /// Every store call that takes a scope is limited to the signed-in user id within the
        /// snapshot's tenant.
        /// </summary>
        private static CoreDataScope Scope(CoreSnapshot s) => new(s.Credentials.User.Id, s.TenantId);
        private static CoreAmendmentPresentation Project(CoreSnapshot s, CoreStoredAmendment entry)
        {
            CoreOrganization org = s.Context.Organization;
            // The draft is projected with the caller's protected-field and canSeeFinancials
            // visibility; the last flag is true when the stored binding differs from the snapshot,
            // e.g. a draft bound at generation 4 and read under generation 5 reports true.
            return new(entry.Draft.Project(CoreCheckoutSchema.CanSeeProtected(org.Role, org.Perms), org.Perms.Contains("canSeeFinancials")),
                entry.FrozenCommandId, entry.Binding != new CoreAmendmentBinding(s.Generation, s.CacheStamp));
        }
        public async Task<IReadOnlyList<CoreAmendmentPresentation>> DiscoverAsync(PresentationContext context, CancellationToken ct = default)
        {
            CoreSnapshot s = await Current(context, ct);
            using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(ct, s.Lifetime);
            // The linked token stops the store call when either the caller cancels or the
            // snapshot's lifetime ends.
            IReadOnlyList<CoreStoredAmendment> rows = await store.ListAmendmentsAsync(Scope(s), linked.Token);
            // The session is re-checked after the store returns, so a snapshot that changed during
            // the read is caught before the rows are projected.
            await session.ValidateAsync(s, ct); return rows.Select(x => Project(s, x)).ToArray();
        }
        public async Task<IReadOnlyList<CoreAmendmentCopyPresentation>> CopiesAsync(PresentationContext context, CancellationToken ct = default)
        {
            CoreSnapshot s = await Current(context, ct);
            using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(ct, s.Lifetime);
            IReadOnlyList<CoreAmendmentCopy> rows = await store.ListAmendmentCopiesAsync(Scope(s), linked.Token);
            await session.ValidateAsync(s, ct);
            CoreOrganization org = s.Context.Organization;
            // Copies get the same visibility filtering as amendments but no staleness flag, since
            // no binding is compared.
            return rows.Select(x => new CoreAmendmentCopyPresentation(x.Id, x.Reason, x.CreatedAt, x.CommandId, x.Draft.Project(CoreCheckoutSchema.CanSeeProtected(org.Role, org.Perms), org.Perms.Contains("canSeeFinancials")))).ToArray();
        }
        public async Task<CoreAmendmentPresentation> OpenAsync(PresentationContext context, string orderId, CancellationToken ct = default)
        {
            CoreSnapshot s = await Current(context, ct);
            using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(ct, s.Lifetime);
            // Reading an existing draft needs only a read snapshot; a write snapshot is requested
            // only when a new amendment must be created.
            CoreStoredAmendment? existing = await store.ReadAmendmentAsync(Scope(s), orderId, linked.Token);
            if (existing is not null) { await session.ValidateAsync(s, ct); return Project(s, existing); }
            // s is replaced by the write snapshot, but the linked token created above still
            // follows the first snapshot's lifetime.
            s = await Current(context, ct, true);
            CoreOrderDetailsSnapshot v = await source.ReadAsync(s, orderId, linked.Token);
            CoreAmendmentBase original = CoreAmendmentBase.Import(s, v);
            await session.ValidateAsync(s, ct);
            // The session is checked both before and after creation, so neither the import nor the
            // created amendment is returned under a changed session.
            CoreStoredAmendment result = await store.CreateAmendmentAsync(original, context.Country.Timezone, linked.Token);
            await session.ValidateAsync(s, ct); return Project(s, result);
        }
        public async Task<CoreAmendmentPresentation> SaveAsync(PresentationContext context, string orderId, long revision, CoreCheckoutRawForm form, ImmutableArray<CoreAmendmentLineEdit> lines, CancellationToken ct = default)
        {
            CoreSnapshot s = await Current(context, ct, true); using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(ct, s.Lifetime);
            // The revision and the caller's protected-field visibility are passed to the store
            // together with the raw form and line edits.
            CoreStoredAmendment result = await store.SaveAmendmentAsync(Scope(s), orderId, revision, form, lines, CoreCheckoutSchema.CanSeeProtected(s.Context.Organization.Role, s.Context.Organization.Perms), linked.Token);
            await session.ValidateAsync(s, ct); return Project(s, result);
        }
        public async Task<CoreAmendmentPresentation> RebindAsync(PresentationContext context, string orderId, long revision, CancellationToken ct = default)
        {
            CoreSnapshot s = await Current(context, ct, true); using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(ct, s.Lifetime);
            // A fresh base is imported only to obtain its Version, which is then passed to the
            // store together with the current snapshot when binding.
            CoreOrderDetailsSnapshot result = await source.ReadAsync(s, orderId, linked.Token); CoreAmendmentBase fresh = CoreAmendmentBase.Import(s, result); await session.ValidateAsync(s, ct);
            CoreStoredAmendment value = await store.BindAmendmentAsync(Scope(s), orderId, revision, s, fresh.Version, linked.Token);
            await session.ValidateAsync(s, ct); return Project(s, value);
        }
        /// <summary>
        /// Freezing returns the order intent tied to commandId rather than a presentation; catalog
        /// is optional and passed through unchanged.
        /// </summary>
        public async Task<CoreOrderIntent> FreezeAsync(PresentationContext context, string orderId, long revision, string commandId, CoreCatalogDetailsSnapshot? catalog = null, CancellationToken ct = default)
        {
            CoreSnapshot s = await Current(context, ct, true); using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(ct, s.Lifetime);
            CoreOrderIntent value = await store.FreezeAmendmentAsync(Scope(s), orderId, revision, commandId, s, catalog, linked.Token); await session.ValidateAsync(s, ct); return value;
        }
        /// <summary>
        /// Recover and Stop go straight to the command executor, with no snapshot or role check in
        /// this class.
        /// </summary>
        public Task<CoreOrderIntent> RecoverAsync(PresentationContext context, string commandId, bool retry = false, CancellationToken ct = default) => commands.ExecuteAsync(context, commandId, retry, ct);
        public Task<CoreOrderIntent> StopAsync(PresentationContext context, string commandId, CancellationToken ct = default) => commands.CancelAsync(context, commandId, ct);
        public async Task<CoreAmendmentPresentation> ReopenAsync(PresentationContext context, string orderId, long revision, string commandId, CancellationToken ct = default)
        {
            CoreSnapshot s = await Current(context, ct, true); using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(ct, s.Lifetime);
            CoreStoredAmendment value = await store.ReopenAmendmentAsync(Scope(s), orderId, revision, commandId, linked.Token); await session.ValidateAsync(s, ct); return Project(s, value);
        }
        /// <summary>
        /// Discarding archives the amendment at the given revision and returns nothing.
        /// </summary>
        public async Task DiscardAsync(PresentationContext context, string orderId, long revision, CancellationToken ct = default)
        { CoreSnapshot s = await Current(context, ct, true); using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(ct, s.Lifetime); await store.ArchiveAmendmentAsync(Scope(s), orderId, revision, linked.Token); await session.ValidateAsync(s, ct); }
        public async Task<CoreAmendmentPresentation> ReloadAsync(PresentationContext context, string orderId, long revision, CancellationToken ct = default)
        {
            CoreSnapshot s = await Current(context, ct, true); using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(ct, s.Lifetime);
            CoreOrderDetailsSnapshot result = await source.ReadAsync(s, orderId, linked.Token); CoreAmendmentBase fresh = CoreAmendmentBase.Import(s, result); await session.ValidateAsync(s, ct);
            // Reload hands the store the freshly imported base, the country timezone and the
            // revision; no scope is passed here, only the imported base.
            CoreStoredAmendment value = await store.ReloadAmendmentAsync(fresh, context.Country.Timezone, revision, linked.Token);
            await session.ValidateAsync(s, ct); return Project(s, value);
        }
        public async Task<CoreAmendmentPresentation> RestoreCopyAsync(PresentationContext context, string orderId, string copyId, CancellationToken ct = default)
        {
            CoreSnapshot s = await Current(context, ct, true); using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(ct, s.Lifetime);
            // Restoring a copy also imports the current order details first, so the store receives
            // the latest base together with copyId.
            CoreOrderDetailsSnapshot result = await source.ReadAsync(s, orderId, linked.Token); CoreAmendmentBase fresh = CoreAmendmentBase.Import(s, result); await session.ValidateAsync(s, ct);
            CoreStoredAmendment value = await store.RestoreAmendmentCopyAsync(fresh, copyId, linked.Token); await session.ValidateAsync(s, ct); return Project(s, value);
        }
    }
}
