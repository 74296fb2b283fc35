namespace FuneralCRM.Application.Authentication;

/// <summary>Outcome of a sign-in; Session is set only on success.</summary>
public sealed record LoginResult(LoginOutcome Outcome, AuthSession? Session);

/// <summary>The organisation a UNP resolved to, with the member's role and permissions in it.</summary>
public sealed record TenantLoginResult(
    string TenantId,
    string? TenantName,
    string? Role,
    IReadOnlyList<string> Perms,
    string? SubscriptionStatus);

/// <summary>Outcome of restoring the saved session; Session is set when one was restored.</summary>
public sealed record SessionRestoreResult(SessionRestoreOutcome Outcome, AuthSession? Session);

/// <summary>
/// The organisation the signed-in user works in. Every Firestore path is built from it when the
/// request is made, so a sign-in into another organisation redirects sources that already exist.
/// </summary>
public sealed class TenantContext
{
    private readonly object gate = new();
    private (string? Id, string? Name, string? Unp, IReadOnlyList<string> Perms, string? Subscription) value = (null, null, null, Array.Empty<string>(), null);

    public string? TenantId { get { lock (gate) return value.Id; } }
    public string? TenantName { get { lock (gate) return value.Name; } }
    public string? Unp { get { lock (gate) return value.Unp; } }
    public IReadOnlyList<string> Perms { get { lock (gate) return value.Perms; } }
    public string? SubscriptionStatus { get { lock (gate) return value.Subscription; } }

    public void Set(string tenantId, string? tenantName, string? unp, IReadOnlyList<string>? perms, string? subscriptionStatus)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tenantId);
        lock (gate) value = (tenantId.Trim(), tenantName, unp, perms ?? Array.Empty<string>(), subscriptionStatus);
    }

    public void Clear()
    {
        lock (gate) value = (null, null, null, Array.Empty<string>(), null);
    }
}

/// <summary>
/// Keeps local data to one organisation: the organisation the stored data belongs to is recorded,
/// and signing into another one first purges what the device holds for the previous one.
/// </summary>
public sealed class TenantDataGuard(ITenantDataMarkerStore markers, ITenantDataPurge purge)
{
    public async Task<TenantDataGuardOutcome> EnsureAsync(string tenantId, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tenantId);
        var stored = await markers.LoadAsync(cancellationToken).ConfigureAwait(false);
        if (string.Equals(stored, tenantId, StringComparison.Ordinal)) return TenantDataGuardOutcome.Kept;
        var outcome = TenantDataGuardOutcome.Kept;
        // A first sign-in on the device has nothing to purge; a different organisation does.
        if (!string.IsNullOrWhiteSpace(stored))
        {
            await purge.PurgeAsync(cancellationToken).ConfigureAwait(false);
            outcome = TenantDataGuardOutcome.Purged;
        }
        await markers.SaveAsync(tenantId, cancellationToken).ConfigureAwait(false);
        return outcome;
    }
}

/// <summary>The signed-in session the shell works under; null after sign-out.</summary>
public sealed class SessionHost
{
    private AuthSession? current;

    public AuthSession? Current => Volatile.Read(ref current);

    public event EventHandler<AuthSession?>? Changed;

    public void Set(AuthSession? session)
    {
        Volatile.Write(ref current, session);
        Changed?.Invoke(this, session);
    }

    public void Clear() => Set(null);
}

/// <summary>
/// Runs the post-login tasks in the background, one after another in the given order; a failing
/// task is reported and the next one still runs.
/// </summary>
public sealed class PostLoginBootstrap(IEnumerable<IPostLoginTask> tasks, IBackgroundFailureSink failures) : IPostLoginBootstrap
{
    private readonly IReadOnlyList<IPostLoginTask> tasks = tasks.ToArray();

    /// <summary>The last started run, so a caller (or a test) can await it.</summary>
    public Task Completion { get; private set; } = Task.CompletedTask;

    public void Start(AuthSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        Completion = Task.Run(async () =>
        {
            foreach (var task in tasks)
            {
                try
                {
                    await task.ExecuteAsync(session, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    failures.Report(task.Name, exception);
                }
            }
        });
    }
}

/// <summary>
/// Brings back the saved session on start: its refresh token is exchanged for fresh tokens. A
/// revoked token ends the session; no connection keeps the stored one for offline work.
/// </summary>
public sealed class SessionRestoreCoordinator(
    IAuthSessionStore store,
    ITokenRefreshService refresh,
    IPostLoginBootstrap bootstrap,
    TenantContext? tenantContext = null,
    TenantDataGuard? dataGuard = null)
{
    public async Task<SessionRestoreResult> RestoreAsync(CancellationToken cancellationToken = default)
    {
        var saved = await store.LoadAsync(cancellationToken).ConfigureAwait(false);
        if (saved is null || string.IsNullOrWhiteSpace(saved.RefreshToken))
            return new SessionRestoreResult(SessionRestoreOutcome.NoSession, null);
        AuthSession session;
        SessionRestoreOutcome outcome;
        try
        {
            var tokens = await refresh.RefreshAsync(saved.RefreshToken, cancellationToken).ConfigureAwait(false);
            // A refresh for another account cannot continue this session.
            if (!string.Equals(tokens.UserId, saved.UserId, StringComparison.Ordinal))
                throw new TokenRefreshException(TokenRefreshFailure.Revoked);
            session = saved with
            {
                IdToken = tokens.IdToken,
                RefreshToken = tokens.RefreshToken,
                ExpiresAtUtc = DateTimeOffset.UtcNow.Add(tokens.Lifetime),
            };
            outcome = SessionRestoreOutcome.Restored;
        }
        catch (TokenRefreshException refused) when (refused.Failure == TokenRefreshFailure.Revoked)
        {
            await store.ClearAsync(cancellationToken).ConfigureAwait(false);
            tenantContext?.Clear();
            return new SessionRestoreResult(SessionRestoreOutcome.Revoked, null);
        }
        catch (TokenRefreshException)
        {
            session = saved;
            outcome = SessionRestoreOutcome.RestoredOffline;
        }
        if (session.HasTenant)
        {
            tenantContext?.Set(session.TenantId!, session.TenantName, session.Unp, session.Perms, session.SubscriptionStatus);
            if (dataGuard is not null) await dataGuard.EnsureAsync(session.TenantId!, cancellationToken).ConfigureAwait(false);
        }
        bootstrap.Start(session);
        return new SessionRestoreResult(outcome, session);
    }
}
