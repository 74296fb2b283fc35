namespace FuneralCRM.Application.Authentication;

/// <summary>
/// Starts the post-login background work and records what happened.
/// </summary>
public interface IPostLoginBootstrap
{
    /// <summary>
    /// Returns void on purpose: the tasks run fire-and-forget, and their failures go to
    /// IBackgroundFailureSink.
    /// </summary>
    void Start(AuthSession session);
}
