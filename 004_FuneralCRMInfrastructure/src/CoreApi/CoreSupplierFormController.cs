/*
 * Drives a supplier-application form against the remote service, the local submission journal and
 * the recovery sender. LoadAsync and SubmitAsync first call Scope, which takes a session snapshot,
 * requires the OWNER role and pins the first snapshot and its presentation lifetime. After each
 * await, Guard rechecks that snapshot before Update changes state. All state changes happen under
 * one lock, and the Changed event is raised outside it. Session failures, the end of the lifetime
 * and Dispose all go through Invalidate, which resets the form to Empty and cancels the shared
 * stop token.
 */
namespace FuneralCRM.Infrastructure.CoreApi;

public sealed class CoreSupplierFormController : IDisposable
{
    private readonly FuneralCRM.Application.CoreApi.CoreApiSession session;
    private readonly FuneralCRM.Application.CoreApi.ICoreSupplierJournal journal;
    private readonly CoreSupplierApplicationsClient client;
    private readonly CoreSupplierRecovery recovery;
    private readonly FuneralCRM.Application.Presentation.PresentationContext context;
    private readonly TimeProvider? clock;
    private readonly object sync = new();
    /// <summary>
    /// Only Invalidate cancels this token, and it is never replaced. After the first invalidation,
    /// every later Scope call throws OperationCanceledException, so LoadAsync and SubmitAsync end
    /// in Failure.
    /// </summary>
    private readonly CancellationTokenSource stop = new();
    private CancellationTokenRegistration invalidation;
    /// <summary>
    /// Created by the first Scope call and cleared by Invalidate. ObserveLifetime compares against
    /// it so that a lifetime which has since been replaced is ignored.
    /// </summary>
    private FuneralCRM.Application.Presentation.PresentationLifetime? validity;
    /// <summary>
    /// The first snapshot pinned by Scope. Guard rejects any snapshot of another Generation, and
    /// Update drops changes once this snapshot's Lifetime is cancelled.
    /// </summary>
    private FuneralCRM.Application.CoreApi.CoreSnapshot? snapshot;
    private FuneralCRM.Application.CoreApi.CoreSupplierFormState state
        = FuneralCRM.Application.CoreApi.CoreSupplierFormState.Empty with { Active = true };
    private bool disposed;

    public CoreSupplierFormController(
        FuneralCRM.Application.CoreApi.CoreApiSession session,
        FuneralCRM.Application.CoreApi.ICoreSupplierJournal journal,
        CoreSupplierApplicationsClient client,
        CoreSupplierRecovery recovery,
        FuneralCRM.Application.Presentation.PresentationContext context,
        TimeProvider? clock = null)
    {
        this.session = session; this.journal = journal; this.client = client; this.recovery = recovery;
        this.context = context; this.clock = clock;
    }

    public FuneralCRM.Application.CoreApi.CoreSupplierFormState State
    { get { lock (sync) return state; } }
    public event Action? Changed;

    public bool Edit(FuneralCRM.Application.CoreApi.CoreSupplierDetails details)
    {
        // Returns false without raising Changed when the state forbids editing.
        lock (sync) if (!state.CanEdit) return false; else state = state with { Details = details, Dirty = true };
        Changed?.Invoke();
        return true;
    }

    public async Task LoadAsync(bool useServerDetails = false)
    {
        // Returns without raising Changed when the form is disposed, inactive or busy, or when
        // server details are requested but not allowed.
        lock (sync) if (disposed || !state.Active || state.Busy || useServerDetails && !state.CanUseServer) return;
            else state = state with { Busy = true, ServerChecked = false };
        Changed?.Invoke();
        try
        {
            var current = await Scope();
            var stored = await journal.LoadAsync(current, stop.Token);
            await Guard(current);
            // An unapplied journal entry takes precedence: its command's details and
            // ExpectedVersion are shown, and Dirty is cleared. With no entry, or an applied one,
            // the local details, base version and Dirty are kept.
            Update(value => value with
            {
                Ready = true,
                Pending = stored,
                Details = stored is not null && !stored.Applied
                    ? FuneralCRM.Application.CoreApi.CoreSupplierPresentation.Details(stored.Command)
                    : value.Details,
                BaseVersion = stored is not null && !stored.Applied
                    ? stored.Command.ExpectedVersion
                    : value.BaseVersion,
                Dirty = (stored is null || stored.Applied)
                    && value.Dirty,
            });
            var application = await client.Get(current, stop.Token);
            await Guard(current);
            Update(value =>
            {
                // Server data replaces the form when there are no dirty or unresolved local edits,
                // or when the caller asked for it. A missing application gives Empty's details and
                // version 0. For example, with Dirty true and useServerDetails false, the user's
                // details stay while Server still records the fetched application.
                var keep = !value.Unresolved && !value.Dirty || useServerDetails;
                var updated = value with
                {
                    Server = application,
                    ServerChecked = true,
                    Error = null,
                    Details = keep ? application?.Details
                        ?? FuneralCRM.Application.CoreApi.CoreSupplierFormState.Empty.Details : value.Details,
                    BaseVersion = keep ? application?.Version ?? 0 : value.BaseVersion,
                    Dirty = !keep && value.Dirty,
                };
                return updated;
            });
        }
        catch (Exception error) { Failure(error); }
        finally { Finish(); }
    }

    /// <summary>
    /// A fresh submit builds its command from the captured base version and details, and a retry
    /// resends the pending journal command. The command is journaled before the remote call, so an
    /// interrupted submit leaves a Pending entry that LoadAsync shows again.
    /// </summary>
    public async Task SubmitAsync(bool retry = false)
    {
        FuneralCRM.Application.CoreApi.CoreSupplierFormState captured;
        lock (sync) if (disposed || !(retry ? state.CanRetry : state.CanSubmit)) return;
            else { captured = state; state = state with { Busy = true }; }
        Changed?.Invoke();
        try
        {
            var current = await Scope();
            var command = retry
                ? captured.Pending!.Command
                : FuneralCRM.Application.CoreApi.CoreSupplierSubmission.Create(
                    current, captured.BaseVersion, captured.Details);
            if (!retry)
            {
                var latest = await client.Get(current, stop.Token);
                await Guard(current);
                // If the server's application no longer equals the one the form last saw, the
                // submit stops with an error and stores the newer application. Busy is still
                // cleared in finally.
                if (latest != captured.Server)
                {
                    Update(value => value with { Server = latest, ServerChecked = true, Error = "supplier_application_changed" });
                    return;
                }
            }
            var saved = await journal.PrepareAsync(current, command, stop.Token);
            await Guard(current);
            Update(value => value with
            {
                Pending = saved,
                Details = FuneralCRM.Application.CoreApi.CoreSupplierPresentation.Details(saved.Command),
                Dirty = false,
            });
            var application = await recovery.SubmitAsync(current, saved.Command, stop.Token);
            await Guard(current);
            Update(value => value with
            {
                Pending = saved with { Applied = true },
                Server = application,
                ServerChecked = true,
                BaseVersion = application.Version,
                Details = application.Details,
                Error = null,
            });
        }
        catch (Exception error) { Failure(error); }
        finally { Finish(); }
    }

    /// <summary>
    /// The snapshot must pass context validation and carry the OWNER role. The first successful
    /// call pins snapshot and validity, and later calls keep them.
    /// </summary>
    private async Task<FuneralCRM.Application.CoreApi.CoreSnapshot> Scope()
    {
        stop.Token.ThrowIfCancellationRequested();
        var current = await session.SnapshotAsync(stop.Token);
        context.Validate(current);
        if (current.Context.Organization?.Role != "OWNER")
            throw new FuneralCRM.Application.CoreApi.CoreApiException("supplier_owner_required", null);
        FuneralCRM.Application.Presentation.PresentationLifetime? opened = null;
        lock (sync)
        {
            if (disposed || !state.Active) throw new OperationCanceledException();
            snapshot ??= current;
            validity ??= opened = new FuneralCRM.Application.Presentation.PresentationLifetime(
                context.Revision, current.Lifetime,
                current.Credentials.ExpiresAt, clock);
        }
        // Checked outside the lock. Cancelling the snapshot's lifetime then runs Invalidate.
        if (invalidation == default)
            invalidation = current.Lifetime.Register(Invalidate);
        // Started without awaiting, and only by the call that created the lifetime, so each
        // lifetime has a single observer.
        if (opened is not null) _ = ObserveLifetime(opened, current);
        await Guard(current);
        return current;
    }

    /// <summary>
    /// When the presentation lifetime ends, invalidates the form unless it is disposed or inactive,
    /// or has moved to another lifetime or generation. An AuthenticationExpired cause also expires
    /// the session. Cancellation is ignored, and any other error invalidates the form.
    /// </summary>
    private async Task ObserveLifetime(
        FuneralCRM.Application.Presentation.PresentationLifetime observed,
        FuneralCRM.Application.CoreApi.CoreSnapshot current)
    {
        try
        {
            var cause = await observed.Completion.ConfigureAwait(false);
            lock (sync)
                if (disposed || !state.Active || validity != observed
                    || snapshot?.Generation != current.Generation) return;
            Invalidate();
            if (cause == FuneralCRM.Application.Presentation.PresentationInvalidation.AuthenticationExpired)
                await session.ExpireAsync(current);
        }
        catch (OperationCanceledException) { }
        catch { Invalidate(); }
    }

    /// <summary>
    /// After Invalidate the pinned snapshot is null, so the generation comparison fails and this
    /// throws.
    /// </summary>
    private async Task Guard(FuneralCRM.Application.CoreApi.CoreSnapshot current)
    {
        stop.Token.ThrowIfCancellationRequested();
        current.Lifetime.ThrowIfCancellationRequested();
        await session.ValidateAsync(current, stop.Token);
        context.Validate(current);
        lock (sync)
            if (disposed || !state.Active || snapshot?.Generation != current.Generation)
                throw new OperationCanceledException();
    }

    private void Update(Func<FuneralCRM.Application.CoreApi.CoreSupplierFormState,
        FuneralCRM.Application.CoreApi.CoreSupplierFormState> update)
    {
        // Changes are dropped once the form is disposed or inactive, or the pinned lifetime is
        // cancelled, but Changed is raised either way.
        lock (sync)
            if (!disposed && state.Active
                && snapshot?.Lifetime.IsCancellationRequested != true)
                state = update(state);
        Changed?.Invoke();
    }

    private void Failure(Exception error)
    {
        // Cancellation and session errors reset the whole form. Other errors only set Error: the
        // API code, storage_failure for IOException or UnauthorizedAccessException, and
        // unconfirmed otherwise.
        if (error is OperationCanceledException || error is FuneralCRM.Application.CoreApi.CoreApiException
            { Code: "stale_session" or "unauthorized" or "invalid_credentials" or "context_changed" })
        { Invalidate(); return; }
        Update(value => value with { Error = error is FuneralCRM.Application.CoreApi.CoreApiException api ? api.Code
            : error is IOException or UnauthorizedAccessException ? "storage_failure" : "unconfirmed" });
    }

    private void Finish() => Update(value => value with { Busy = false });

    /// <summary>
    /// Can run several times, from Failure, ObserveLifetime, the lifetime callback and Dispose. The
    /// retired lifetime is disposed and stop is cancelled outside the lock.
    /// </summary>
    private void Invalidate()
    {
        FuneralCRM.Application.Presentation.PresentationLifetime? retired;
        lock (sync)
        {
            state = FuneralCRM.Application.CoreApi.CoreSupplierFormState.Empty;
            snapshot = null;
            retired = validity;
            validity = null;
        }
        retired?.Dispose();
        stop.Cancel();
        Changed?.Invoke();
    }

    public void Dispose()
    {
        // Only the first call has an effect.
        lock (sync) { if (disposed) return; disposed = true; }
        Invalidate();
        invalidation.Unregister();
    }
}
