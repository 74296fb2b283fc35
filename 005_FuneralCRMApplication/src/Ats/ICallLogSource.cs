using FuneralCRM.Application.Authentication;
using FuneralCRM.Domain.Ats;

namespace FuneralCRM.Application.Ats;

/// <summary>
/// Reads the phone system's call history for the current session.
/// </summary>
public interface ICallLogSource
{
    /// <summary>
    /// The limit caps how many records come back, so the office log is never read in full.
    /// </summary>
    Task<IReadOnlyList<CallRecord>> RecentAsync(AuthSession session, int limit, CancellationToken cancellationToken);

    /// <summary>
    /// Calls behind one order, newest first. Narrower than reading the office
    /// log and filtering it, and so survives a longer retention — a five-minute
    /// call from late last month is still there when someone opens the order.
    /// </summary>
    Task<IReadOnlyList<CallRecord>> OfOrderAsync(AuthSession session, long orderId, int limit, CancellationToken cancellationToken);

    /// <summary>
    /// The turns of one call, shown the way the ATS recorded them. Fetched
    /// only when someone asks to read one — most calls are never opened.
    /// </summary>
    Task<CallTranscript> TranscriptAsync(AuthSession session, string transcriptId, CancellationToken cancellationToken);
}
