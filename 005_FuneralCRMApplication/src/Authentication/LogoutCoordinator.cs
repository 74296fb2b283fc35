using FuneralCRM.Application.Cart;
using FuneralCRM.Application.Outbox;
using FuneralCRM.Application.Security;

namespace FuneralCRM.Application.Authentication;

/// <summary>What signing out would lose: changes still waiting in the queue or failed there.</summary>
public sealed record LogoutPreview(int UnsentOperations);

public static class LogoutPreviewFormat
{
    /// <summary>The warning for the sign-out question; null when nothing would be lost.</summary>
    public static string? Warning(LogoutPreview preview)
        => preview.UnsentOperations <= 0
            ? null
            : $"Не отправлено изменений: {preview.UnsentOperations}. После выхода они будут потеряны.";
}

/// <summary>
/// Signs the account out of this computer: the saved session, the queue, the cart, the open admin
/// section, the organisation and the local data all go.
/// </summary>
public sealed class LogoutCoordinator(
    IAuthSessionStore sessions,
    SessionHost host,
    OutboxCoordinator outbox,
    CartCoordinator cart,
    AdminGateCoordinator adminGate,
    ILocalDataPurge purge,
    TenantContext tenant)
{
    public async Task<LogoutPreview> PrepareAsync(AuthSession session, CancellationToken cancellationToken = default)
    {
        var counters = (await outbox.LoadAsync(session, cancellationToken).ConfigureAwait(false)).Counters;
        return new LogoutPreview(counters.Waiting + counters.Failed);
    }

    public async Task LogoutAsync(AuthSession session, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        // The session goes first, so a failure further on never leaves the account signed in.
        await sessions.ClearAsync(cancellationToken).ConfigureAwait(false);
        host.Clear();
        adminGate.Lock("logout");
        tenant.Clear();
        await outbox.ClearAsync(session, cancellationToken).ConfigureAwait(false);
        await cart.ClearAsync(session, cancellationToken).ConfigureAwait(false);
        await purge.PurgeAsync(session.UserId, cancellationToken).ConfigureAwait(false);
    }
}
