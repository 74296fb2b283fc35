/*
 * Loads and saves Telegram notification settings through Firestore's REST API. They are split
 * across two documents: one holds the chats, the mailing switch and the bot token, the other holds
 * the crew phone flag. LoadAsync reads both documents with GET through ReadAsync, where a missing
 * document comes back as null, and merges their fields into one TelegramSettings. SaveAsync writes
 * each document with a PATCH whose update mask names only the keys it sends, so other fields in
 * those documents are left as they are. Every request carries the session's ID token as a bearer
 * token.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Telegram;
using FuneralCRM.Domain.Telegram;
using FuneralCRM.Infrastructure.Authentication;
using FuneralCRM.Infrastructure.Firestore;

namespace FuneralCRM.Infrastructure.Telegram;

/// <summary>Настройки уведомлений в общем документе приложения.</summary>
public sealed class FirestoreTelegramSettingsSource : ITelegramSettingsSource
{
    private const string Document = "settings/1";

    /// <summary>
    /// Включение телефонов для бригады лежит в общем документе Telegram: новое поле <c>crewSendNumbers</c>
    /// важнее, старое <c>crewShowPhones</c> — запасное, пока новым не пользуются.
    /// </summary>
    private const string CrewPhonesDocument = "app_config/telegram";

    private readonly HttpClient _httpClient;
    private readonly FirestoreProfileOptions _options;
    private readonly TimeProvider _timeProvider;

    public FirestoreTelegramSettingsSource(HttpClient httpClient, FirestoreProfileOptions options, TimeProvider? timeProvider = null)
    {
        _httpClient = httpClient;
        _options = options;
        // A supplied provider controls the updatedAt stamp that SaveAsync writes; otherwise the
        // system clock is used.
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public async Task<TelegramSettings> LoadAsync(AuthSession session, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        // The two reads run one after the other, and either result may be null if its document
        // does not exist.
        var document = await ReadAsync(Document, session, cancellationToken).ConfigureAwait(false);
        var notifications = await ReadAsync(CrewPhonesDocument, session, cancellationToken).ConfigureAwait(false);

        // Mailing counts as enabled unless the field is explicitly false, so a missing document or
        // field gives true. For crew phones, crewSendNumbers wins whenever it is present:
        // crewSendNumbers=false with crewShowPhones=true gives false, and if both are absent the
        // result is false.
        return new TelegramSettings(
            ChatDefault: document?.String("chatDefault"),
            ChatAdmins: document?.String("chatAdmins"),
            ChatManagers: document?.String("chatManagers"),
            ChatCrew: document?.String("chatCrew"),
            ChatWarehouse: document?.String("chatWarehouse"),
            MailingEnabled: document is null || document.Boolean("mailingEnabled") != false,
            BotToken: document?.String("telegramBotToken"),
            CrewPhonesEnabled: (notifications?.Boolean("crewSendNumbers")
                ?? notifications?.Boolean("crewShowPhones")) is true);
    }

    /// <summary>Пишет чаты, включение рассылки, время изменения и включение телефонов — новое поле
    /// рядом со старым.</summary>
    public async Task SaveAsync(AuthSession session, TelegramSettings settings, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(settings);

        // The bot token is not in this patch, so saving never changes or clears it. updatedAt is a
        // long, so Value stores it as an integerValue.
        var admin = new Dictionary<string, object?>
        {
            ["chatDefault"] = settings.ChatDefault,
            ["chatAdmins"] = settings.ChatAdmins,
            ["chatManagers"] = settings.ChatManagers,
            ["chatCrew"] = settings.ChatCrew,
            ["chatWarehouse"] = settings.ChatWarehouse,
            ["mailingEnabled"] = settings.MailingEnabled,
            ["updatedAt"] = _timeProvider.GetUtcNow().ToUnixTimeMilliseconds(),
        };
        // The two patches are separate requests, so if the second one fails the first is already
        // written.
        await PatchAsync(Document, admin, session, cancellationToken).ConfigureAwait(false);

        // Both the new field and the old one get the same value, so readers of either see the same
        // setting.
        var crew = new Dictionary<string, object?>
        {
            ["crewSendNumbers"] = settings.CrewPhonesEnabled,
            ["crewShowPhones"] = settings.CrewPhonesEnabled,
        };
        await PatchAsync(CrewPhonesDocument, crew, session, cancellationToken).ConfigureAwait(false);
    }

    private async Task<FirestoreDocument?> ReadAsync(string path, AuthSession session, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, _options.Paths.PathUrl(path));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.IdToken);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // A 404 becomes null, so a document that was never created reads as the defaults in
        // LoadAsync. Any other non-success status throws from EnsureSuccessStatusCode.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound) return null;
        response.EnsureSuccessStatusCode();
        using var json = JsonDocument.Parse(await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false));
        return FirestoreDocument.From(json.RootElement);
    }

    private async Task PatchAsync(
        string path,
        IReadOnlyDictionary<string, object?> fields,
        AuthSession session,
        CancellationToken cancellationToken)
    {
        // With the keys chatDefault and mailingEnabled this builds
        // "&updateMask.fieldPaths=chatDefault&updateMask.fieldPaths=mailingEnabled", and the
        // leading '&' is trimmed on the next line.
        var mask = string.Concat(fields.Keys.Select(field => "&updateMask.fieldPaths=" + Uri.EscapeDataString(field)));
        using var request = new HttpRequestMessage(HttpMethod.Patch, _options.Paths.PathUrl(path) + "?" + mask.TrimStart('&'));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.IdToken);
        // The body has the shape {"fields": {name: typedValue}}, and each value is wrapped by
        // Value.
        request.Content = JsonContent.Create(new { fields = fields.ToDictionary(pair => pair.Key, pair => Value(pair.Value)) });
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Maps CLR values to Firestore typed values. Only long maps to integerValue, written as an
    /// invariant decimal string; any other type, int included, falls through to stringValue via
    /// ToString.
    /// </summary>
    private static object Value(object? value) => value switch
    {
        null => new { nullValue = (string?)null },
        bool boolean => new { booleanValue = boolean },
        long integer => new { integerValue = integer.ToString(System.Globalization.CultureInfo.InvariantCulture) },
        _ => new { stringValue = value.ToString() ?? string.Empty },
    };
}
