namespace FuneralCRM.Application.Authentication;

/// <summary>
/// What the login flow tells a live session when its account turns out to be
/// deactivated.
/// </summary>
public interface IAccountDeactivationSink
{
    /// <summary>
    /// The reason is passed on for display. The sink is not asked to act on it.
    /// </summary>
    void Deactivated(string reason);
}
