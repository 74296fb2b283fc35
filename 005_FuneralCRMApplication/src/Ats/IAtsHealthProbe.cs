using FuneralCRM.Domain.Ats;

namespace FuneralCRM.Application.Ats;

/// <summary>
/// One reachability check, not a recurring ping. The ATS is consumed over plain
/// HTTP inside the office network, so a hung connect is a real outcome rather
/// than an edge case — the server has to bound it itself.
/// </summary>
public interface IAtsHealthProbe
{
    /// <summary>
    /// The caller passes a cancellation token, but a hung connect has to be bounded by the probe
    /// itself, because the ATS is reached over plain HTTP inside the office network.
    /// </summary>
    Task<AtsHealth> CheckAsync(string baseUrl, CancellationToken cancellationToken);
}
