namespace FuneralCRM.Application.Telegram;

using FuneralCRM.Application.Authentication;
using FuneralCRM.Domain.Telegram;

/// <summary>
/// Reads and writes bot routing settings; the token stays out of this path.
/// </summary>
public interface ITelegramSettingsSource
{
    /// <summary>
    /// Loads the owner-scoped routing settings.
    /// </summary>
    Task<TelegramSettings> LoadAsync(AuthSession session, CancellationToken cancellationToken);

    /// Saves only the owner-scoped routing settings. The bot token is handled
    /// separately through the platform's secure token store.
    Task SaveAsync(AuthSession session, TelegramSettings settings, CancellationToken cancellationToken);
}

/// <summary>
/// Platform secure store for the bot token, kept apart from routing settings.
/// </summary>
public interface ITelegramTokenStore
{
    /// <summary>
    /// Reads the stored bot token.
    /// </summary>
    Task<string> ReadAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Writes the bot token to the secure store.
    /// </summary>
    Task WriteAsync(string token, CancellationToken cancellationToken);
}
