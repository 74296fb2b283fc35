namespace FuneralCRM.Application.Updates;

using FuneralCRM.Application.Authentication;
using FuneralCRM.Domain.Updates;

/// <summary>
/// Release lookup and installer download.
/// </summary>
public interface IAppReleaseSource
{
    /// The newest published release, registry-first (#705 step 5): the
    /// backend reads the app-version registry and builds the desktop's
    /// exact manifest shape — the same version comparison, the same
    /// preferFull pick and the same legacy file-name derivation, so the
    /// existing client-side decision holds unchanged. Null when nothing is published.
    Task<AppRelease?> LatestAsync(AuthSession session, CancellationToken cancellationToken);

    /// Streams the chosen installer to the given path (a partial
    /// download is the caller's problem to delete, as before).
    Task DownloadAsync(AuthSession session, AppRelease release, string destinationPath,
        IProgress<double>? progress, CancellationToken cancellationToken);
}
