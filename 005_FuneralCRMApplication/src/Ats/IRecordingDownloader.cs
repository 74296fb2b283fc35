using FuneralCRM.Application.Authentication;

namespace FuneralCRM.Application.Ats;

/// <summary>
/// Copies one call recording, already proxied off the ATS's own host and into a
/// shape the device can open: the server fetched it and re-served the bytes
/// under its own leave, so nothing here talks to raw IP.
///
/// Streams because a recording is a few megabytes of speech — long enough to
/// matter, too short to be worth a marker store. It's written to a file the
/// caller owns, handed to the player, and left for the app's own cache to
/// shed, so the integration keeps no state of its own.
///
/// The URL is taken as an argument rather than looked up because it's only
/// present on the ATS's rich <c>call</c> shape, not on the catalogue Functional
/// caches — see <see cref="FuneralCRM.Domain.Ats.CallRecord.RecordingUrl"/> for
/// why the two surfaces are the way they are. Callers holding a record from
/// <see cref="ICallLogSource"/> pass its url through.
/// </summary>
public interface IRecordingDownloader
{
    /// <summary>
    /// The caller owns destination and disposes of it. The url comes from a CallRecord, and nothing
    /// here looks it up.
    /// </summary>
    Task DownloadAsync(AuthSession session, string url, Stream destination, CancellationToken cancellationToken);
}
