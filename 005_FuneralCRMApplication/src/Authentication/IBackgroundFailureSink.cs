namespace FuneralCRM.Application.Authentication;

/// <summary>
/// Reports a failure of work that has nowhere to go — because the caller
/// never awaits it, so nothing downstream can see it.
/// </summary>
/// <remarks>
/// This exists for a real and narrow problem: <see cref="IPostLoginBootstrap.Start"/>
/// runs many tasks fire-and-forget, and must fail in isolation. That isolation
/// was correct and silent — a misconfigured alert feed or an unreachable photo
/// store simply never reported, which is not the same as "nothing is wrong".
///
/// The classification built in the server's analytics repository is the
/// existing precedent for the split: "an unconfigured feature is a NOTE, a
/// configured feature that fails is a RISK". A failure in fire-and-forget work
/// is the second kind, and until now it was invisible.
///
/// Implementations must never throw and must never block the caller —
/// reporting a failure cannot itself become one.
/// </remarks>
public interface IBackgroundFailureSink
{
    /// <summary>
    /// The operation name is what identifies which fire-and-forget task failed. Implementations
    /// must never throw and must never block the caller.
    /// </summary>
    void Report(string operation, Exception exception);
}
