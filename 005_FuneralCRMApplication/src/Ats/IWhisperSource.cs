using FuneralCRM.Application.Authentication;
using FuneralCRM.Domain.Ats;

namespace FuneralCRM.Application.Ats;

/// <summary>
/// Office-wide whisper configuration, as a boundary so the behaviour question
/// can be asked without a server being available.
/// </summary>
public interface IWhisperSource
{
    /// <summary>
    /// Loads the office-wide whisper configuration. Because this is a boundary, the behaviour can
    /// be exercised without a server.
    /// </summary>
    Task<WhisperSettings> LoadAsync(AuthSession session, CancellationToken cancellationToken);

    Task SaveAsync(AuthSession session, WhisperSettings settings, CancellationToken cancellationToken);

    /// <summary>
    /// Returns the keyword phrases that raise alerts. Each row has an id, and DeleteTriggerAsync
    /// takes that id.
    /// </summary>
    Task<IReadOnlyList<TriggerPhrase>> TriggersAsync(AuthSession session, CancellationToken cancellationToken);

    /// <summary>Adds one phrase; returns the created row's id.</summary>
    Task<string> AddTriggerAsync(AuthSession session, string word, TriggerSeverity severity, CancellationToken cancellationToken);

    /// <summary>
    /// The id to pass is the one AddTriggerAsync returned.
    /// </summary>
    Task DeleteTriggerAsync(AuthSession session, string id, CancellationToken cancellationToken);

    /// <summary>
    /// Returns at most limit alerts raised by the trigger phrases.
    /// </summary>
    Task<IReadOnlyList<TriggerAlert>> AlertsAsync(AuthSession session, int limit, CancellationToken cancellationToken);
}
