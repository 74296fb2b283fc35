using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Outbox;
using FuneralCRM.Domain.Outbox;
using FuneralCRM.Domain.Security;

namespace FuneralCRM.Application.Profile;

/// <summary>
/// The signed-in user's profile as the settings screen shows it. PendingPhone means a new number is
/// queued and not yet on the server; ConflictingPhones lists the different numbers the staff card
/// holds.
/// </summary>
public sealed record ProfileView(
    string? Name,
    string Email,
    UserRole Role,
    string? Phone,
    bool PendingPhone,
    IReadOnlyList<string> ConflictingPhones,
    string? ErrorMessage = null);

/// <summary>Outcome of saving the phone; Normalized is the canonical number that was queued.</summary>
public sealed record ProfileSaveResult(bool Success, string? ErrorMessage, string? Normalized);

/// <summary>
/// Reads the user's profile and changes their phone. The change is queued in the outbox, so it
/// works offline, and the session is updated at once.
/// </summary>
public sealed class ProfileCoordinator(
    IUserProfileService profiles,
    OutboxCoordinator outbox,
    SessionHost host,
    IAuthSessionStore sessions)
{
    public const string InvalidPhoneMessage = "Номер вводится в формате +375291234567";
    public const string LoadFailedMessage = "Не удалось обновить профиль с сервера. Показаны сохранённые данные.";

    public async Task<ProfileView> LoadAsync(AuthSession session, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        var pending = await PendingPhoneAsync(session, cancellationToken).ConfigureAwait(false);
        try
        {
            var profile = await profiles.GetAsync(session.UserId, session.IdToken, cancellationToken).ConfigureAwait(false);
            var conflicting = PhoneNumber.Distinct([.. profile?.Phones ?? Array.Empty<string>()]);
            return new ProfileView(
                profile?.Name ?? session.DisplayName,
                profile?.Email ?? session.Email,
                profile?.Role is { } role ? UserRoleParser.Parse(role) : session.Role,
                pending ?? profile?.Phone ?? session.Phone,
                pending is not null,
                conflicting);
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            return new ProfileView(session.DisplayName, session.Email, session.Role, pending ?? session.Phone,
                pending is not null, Array.Empty<string>(), LoadFailedMessage);
        }
    }

    public async Task<ProfileSaveResult> SavePhoneAsync(AuthSession session, string? text, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        var normalized = PhoneNumber.Normalize(text);
        if (!PhoneNumber.IsValid(normalized)) return new ProfileSaveResult(false, InvalidPhoneMessage, null);
        await outbox.EnqueueAsync(session, OutboxTypes.ProfileUpdate, session.UserId,
            OutboxPayloadJson.Serialize(new ProfileUpdatePayload(session.UserId, normalized)), cancellationToken: cancellationToken).ConfigureAwait(false);
        var updated = session with { Phone = normalized };
        host.Set(updated);
        await sessions.SaveAsync(updated, cancellationToken).ConfigureAwait(false);
        return new ProfileSaveResult(true, null, normalized);
    }

    /// <summary>The number of the newest profile change still waiting in the outbox.</summary>
    private async Task<string?> PendingPhoneAsync(AuthSession session, CancellationToken cancellationToken)
    {
        var view = await outbox.LoadAsync(session, cancellationToken).ConfigureAwait(false);
        return view.Operations
            .Where(o => o.Type == OutboxTypes.ProfileUpdate && o.AggregateId == session.UserId && o.Status != OutboxStatus.Sent)
            .OrderByDescending(o => o.Sequence)
            .Select(o => OutboxPayloadJson.TryDeserialize<ProfileUpdatePayload>(o.PayloadJson)?.Phone)
            .FirstOrDefault();
    }
}
