/*
 * Loads and saves ATS settings under an auth session, each call cancellable through the passed
 * token.
 */
using FuneralCRM.Application.Authentication;
using FuneralCRM.Domain.Ats;

namespace FuneralCRM.Application.Ats;

public interface IAtsSettingsSource
{
    Task<AtsSettings> LoadAsync(AuthSession session, CancellationToken cancellationToken);

    Task SaveAsync(AuthSession session, AtsSettings settings, CancellationToken cancellationToken);
}
