using FuneralCRM.Application.Authentication;
using FuneralCRM.Domain.Outbox;

namespace FuneralCRM.Application.Outbox;

/// <summary>
/// Sends the signed-in account's queue: after sign-in (claims left by an earlier run are put back
/// first), whenever new work is queued, when a screen asks with <see cref="Kick"/>, and every
/// <see cref="OutboxRules.DispatchInterval"/> after sign-in, so failed sends are retried. Each run
/// sends batch after batch until nothing more can go now; failures are reported, not thrown.
/// </summary>
public sealed class OutboxDispatcher : IPostLoginTask
{
    private readonly OutboxCoordinator outbox;
    private readonly IOutboxSender sender;
    private readonly IBackgroundFailureSink failures;
    private AuthSession? session;
    private Timer? timer;

    public OutboxDispatcher(OutboxCoordinator outbox, IOutboxSender sender, IBackgroundFailureSink failures)
    {
        this.outbox = outbox;
        this.sender = sender;
        this.failures = failures;
        outbox.WorkAvailable += Kick;
    }

    public string Name => "outbox-dispatch";

    /// <summary>The last run started, so a caller (or a test) can await it.</summary>
    public Task Completion { get; private set; } = Task.CompletedTask;

    public async Task ExecuteAsync(AuthSession session, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        Volatile.Write(ref this.session, session);
        timer ??= new Timer(_ => Kick(), null, OutboxRules.DispatchInterval, OutboxRules.DispatchInterval);
        await outbox.RecoverClaimsAsync(session, startup: true, cancellationToken).ConfigureAwait(false);
        await DrainAsync(session, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Starts a send in the background for the current session; without one it does nothing.</summary>
    public void Kick()
    {
        if (Volatile.Read(ref session) is not { } current) return;
        Completion = Task.Run(async () =>
        {
            try
            {
                await DrainAsync(current, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                failures.Report(Name, exception);
            }
        });
    }

    private async Task DrainAsync(AuthSession current, CancellationToken cancellationToken)
    {
        OutboxDispatchResult result;
        do
        {
            result = await outbox.DispatchAsync(current, sender, cancellationToken).ConfigureAwait(false);
        }
        while (!result.WasBusy && result.Sent > 0 && result.HasMore);
    }
}
