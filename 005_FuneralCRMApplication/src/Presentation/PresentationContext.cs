/*
 * Builds an immutable view of user, tenant, country and service state from a core snapshot, and
 * later compares it with a newer snapshot to detect a stale session. A lifetime object runs a
 * background watch whose Completion reports why the presentation ended: the session token was
 * cancelled or authentication expired. Disposing the lifetime stops the watch.
 */
using System.Collections.Frozen;
using FuneralCRM.Application.CoreApi;
using FuneralCRM.Domain.Security;

namespace FuneralCRM.Application.Presentation;

public sealed record PresentationService(string Status, DateTimeOffset? EndsAt, bool CanRead, bool CanWrite);

public sealed record PresentationContext(PresentationBackend Backend, string UserId, string TenantId, string TenantName, string ServerRole, FrozenSet<string> Permissions, PresentationCountry Country, PresentationService Service, long Revision)
{
    /// <summary>
    /// Parsed again on every read from the raw server role string.
    /// </summary>
    public UserRole Role => UserRoleParser.Parse(ServerRole);

    public static PresentationContext FromCore(CoreSnapshot snapshot)
    {
        // Rejects a snapshot whose context cannot be opened or whose organization has no country;
        // both cases throw service_unavailable.
        if (snapshot.Context.CanOpen is false || snapshot.Context.Organization?.Country is not { } country)
            throw new CoreApiException("service_unavailable");
        var account = snapshot.Context.Organization;
        return new(
            PresentationBackend.CoreApi,
            snapshot.Credentials.User.Id,
            account.TenantId,
            account.TenantName,
            account.Role,
            account.Perms.ToFrozenSet(StringComparer.Ordinal),
            new(country.CountryCode, country.CountryPackVersion, country.SchemaVersion, country.Currency, country.Timezone),
            new(account.Service.Status, account.Service.EndsAt, account.Service.CanRead, account.Service.CanWrite),
            snapshot.Generation);
    }

    public void Validate(CoreSnapshot snapshot)
    {
        // Rebuilding through FromCore means an unusable snapshot throws service_unavailable before
        // any field is compared.
        var current = FromCore(snapshot);
        // Any changed field, including a new generation, throws stale_session. Permissions are
        // compared as sets, so their order does not matter.
        if (Backend != PresentationBackend.CoreApi || Revision != current.Revision ||
            UserId != current.UserId || TenantId != current.TenantId ||
            ServerRole != current.ServerRole || !Permissions.SetEquals(current.Permissions) ||
            Country != current.Country || Service != current.Service)
            throw new CoreApiException("stale_session");
    }
}

public sealed record CoreCategoryNavigation(PresentationContext Context, long CategoryId);

public sealed record LoginNavigation(bool SkipRestore);

public sealed class PresentationLifetime : IDisposable
{
    private readonly CancellationTokenSource stop = new();
    private int disposed;

    public long Revision { get; }

    public Task<PresentationInvalidation> Completion { get; }

    public PresentationLifetime(long revision, CancellationToken sessionLifetime, DateTimeOffset authenticationExpiresAt, TimeProvider? clock = null)
    {
        Revision = revision;
        Completion = ObserveAsync(sessionLifetime, stop.Token, authenticationExpiresAt, clock ?? TimeProvider.System);
    }

    private async Task<PresentationInvalidation> ObserveAsync(CancellationToken sessionLifetime, CancellationToken stopToken, DateTimeOffset expires, TimeProvider clock)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(sessionLifetime, stopToken);
        try
        {
            for (;;)
            {
                stopToken.ThrowIfCancellationRequested();
                // Session end is checked before expiry, so if both hold at once the result is
                // SessionEnded.
                if (sessionLifetime.IsCancellationRequested) return PresentationInvalidation.SessionEnded;
                var remaining = expires - clock.GetUtcNow();
                if (remaining <= TimeSpan.Zero) return PresentationInvalidation.AuthenticationExpired;
                // Waits at most one day per pass, then checks the clock again. Either token
                // cancels the wait.
                await Task.Delay(remaining > TimeSpan.FromDays(1) ? TimeSpan.FromDays(1) : remaining, clock, linked.Token);
            }
        }
        catch (OperationCanceledException) when (sessionLifetime.IsCancellationRequested && !stopToken.IsCancellationRequested)
        {
            // Reached only when the session token cancelled the wait. If the stop token fired, the
            // exception propagates and Completion ends as canceled.
            return PresentationInvalidation.SessionEnded;
        }
    }

    public void Dispose()
    {
        // Only the first Dispose cancels and disposes the source; later calls return at once.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        stop.Cancel();
        stop.Dispose();
    }
}
