/*
 * Reads and writes the single Firestore document ats_settings/config through the REST API, and
 * each request sends the session ID token as a Bearer header. LoadAsync maps the document's typed
 * fields to AtsSettings and gives every missing value a default; a missing document counts as a
 * disabled configuration. SaveAsync goes the other way through Value. It issues a PATCH whose
 * update mask lists exactly the fields it writes, so token fields kept in the same document are
 * never overwritten from here.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using FuneralCRM.Application.Ats;
using FuneralCRM.Application.Authentication;
using FuneralCRM.Domain.Ats;
using FuneralCRM.Infrastructure.Authentication;
using FuneralCRM.Infrastructure.Firestore;

namespace FuneralCRM.Infrastructure.Ats;

/// <summary>
/// Настройки АТС в документе <c>ats_settings/config</c> Firestore: здесь они
/// читаются и меняются.
/// </summary>
public sealed class FirestoreAtsSettingsSource(
    HttpClient httpClient,
    FirestoreProfileOptions options,
    TimeProvider? timeProvider = null) : IAtsSettingsSource
{
    private readonly TimeProvider _timeProvider = timeProvider ?? TimeProvider.System;

    public async Task<AtsSettings> LoadAsync(AuthSession session, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);

        using var request = new HttpRequestMessage(HttpMethod.Get, options.Paths.PathUrl("ats_settings/config"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.IdToken);

        using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);

        // Документа ещё нет — АТС выключена и никуда не дозванивает, пока её не
        // настроили. Это не ошибка, а исходное состояние.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            // These are the same defaults as EmptySettings and as the fallbacks in the mapping
            // below, so changing one default means changing all three places.
            return new AtsSettings(
                Enabled: false,
                AdminPhone: null,
                SecondAdminPhone: null,
                ManagerPhone: null,
                NoAnswerTimeout: 25,
                UnknownCallerRoute: RouteTarget.Admin,
                UnknownCallerStaffId: null,
                UnknownCallerPhone: null,
                ManualOverrideEnabled: false,
                ManualOverrideTarget: RouteTarget.Admin,
                ManualOverrideStaffId: null,
                ManualOverridePhone: null,
                FutureCallsMode: FutureCallsMode.Admin,
                CreateCallbackTaskOnMissed: true,
                BlacklistEnabled: true,
                PopupEnabled: true,
                AsteriskBaseUrl: null,
                TokenConfigured: false);
        }

        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(
            await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false));

        // From can return null for a body it cannot read, and that case gets the same defaults as
        // a missing document.
        var raw = FirestoreDocument.From(document.RootElement);
        if (raw is null)
        {
            return EmptySettings();
        }

        // A flag read with '== true' is false when it is missing or null (enabled,
        // manualOverrideEnabled). A flag read with '!= false' is true when it is missing
        // (createCallbackTaskOnMissed, blacklistEnabled, popupEnabled). A missing noAnswerTimeout
        // becomes 25. The token text itself is never returned: TokenConfigured is true when either
        // asteriskAuthToken or authToken holds non-blank text.
        return new AtsSettings(
            Enabled: raw.Boolean("enabled") == true,
            AdminPhone: raw.String("adminPhone"),
            SecondAdminPhone: raw.String("secondAdminPhone"),
            ManagerPhone: raw.String("managerPhone"),
            NoAnswerTimeout: (int)(raw.Long("noAnswerTimeout") ?? 25),
            UnknownCallerRoute: AtsRules.ParseTarget(raw.String("unknownCallerRoute")),
            UnknownCallerStaffId: raw.String("unknownCallerStaffId"),
            UnknownCallerPhone: raw.String("unknownCallerPhone"),
            ManualOverrideEnabled: raw.Boolean("manualOverrideEnabled") == true,
            ManualOverrideTarget: AtsRules.ParseTarget(raw.String("manualOverrideTarget")),
            ManualOverrideStaffId: raw.String("manualOverrideStaffId"),
            ManualOverridePhone: raw.String("manualOverridePhone"),
            FutureCallsMode: AtsRules.ParseFutureMode(raw.String("futureCallsMode")),
            CreateCallbackTaskOnMissed: raw.Boolean("createCallbackTaskOnMissed") != false,
            BlacklistEnabled: raw.Boolean("blacklistEnabled") != false,
            PopupEnabled: raw.Boolean("popupEnabled") != false,

            AsteriskBaseUrl: raw.String("asteriskBaseUrl"),
            TokenConfigured: !string.IsNullOrWhiteSpace(raw.String("asteriskAuthToken")) ||
                          !string.IsNullOrWhiteSpace(raw.String("authToken")));
    }

    /// <summary>
    /// The token fields and TokenConfigured are not written. Because they are outside the update
    /// mask, Firestore leaves a stored token as it is.
    /// </summary>
    public async Task SaveAsync(AuthSession session, AtsSettings settings, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(settings);

        // Strings are trimmed, and a null stays null and is sent as nullValue. NoAnswerTimeout is
        // cast to long because Value has an integer branch only for long, so an int would be
        // written as stringValue.
        var fields = new Dictionary<string, object?>
        {
            ["enabled"] = settings.Enabled,
            ["adminPhone"] = settings.AdminPhone?.Trim(),
            ["secondAdminPhone"] = settings.SecondAdminPhone?.Trim(),
            ["managerPhone"] = settings.ManagerPhone?.Trim(),
            ["noAnswerTimeout"] = (long)settings.NoAnswerTimeout,
            ["unknownCallerRoute"] = AtsRules.TargetValue(settings.UnknownCallerRoute),
            ["unknownCallerStaffId"] = settings.UnknownCallerStaffId?.Trim(),
            ["unknownCallerPhone"] = settings.UnknownCallerPhone?.Trim(),
            ["manualOverrideEnabled"] = settings.ManualOverrideEnabled,
            ["manualOverrideTarget"] = AtsRules.TargetValue(settings.ManualOverrideTarget),
            ["manualOverrideStaffId"] = settings.ManualOverrideStaffId?.Trim(),
            ["manualOverridePhone"] = settings.ManualOverridePhone?.Trim(),
            ["futureCallsMode"] = AtsRules.FutureModeValue(settings.FutureCallsMode),
            ["createCallbackTaskOnMissed"] = settings.CreateCallbackTaskOnMissed,
            ["blacklistEnabled"] = settings.BlacklistEnabled,
            ["popupEnabled"] = settings.PopupEnabled,
            ["asteriskBaseUrl"] = settings.AsteriskBaseUrl?.Trim(),
            // authToken/asteriskAuthToken intentionally not written here.
            ["updatedAt"] = _timeProvider.GetUtcNow(),
        };

        // Each key gets one fieldPaths parameter. For example, enabled and adminPhone give
        // 'updateMask.fieldPaths=enabled&updateMask.fieldPaths=adminPhone' once the leading '&' is
        // trimmed.
        var mask = string.Concat(fields.Keys.Select(field =>
            "&updateMask.fieldPaths=" + Uri.EscapeDataString(field)));
        var url = options.Paths.PathUrl("ats_settings/config") + "?" + mask.TrimStart('&');

        using var request = new HttpRequestMessage(HttpMethod.Patch, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.IdToken);
        request.Content = JsonContent.Create(new
        {
            fields = fields.ToDictionary(pair => pair.Key, pair => Value(pair.Value)),
        });

        using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Used when the body is not a readable document, and matches the 404 branch of LoadAsync.
    /// </summary>
    private static AtsSettings EmptySettings() => new(
        Enabled: false, AdminPhone: null, SecondAdminPhone: null, ManagerPhone: null,
        NoAnswerTimeout: 25, UnknownCallerRoute: RouteTarget.Admin, UnknownCallerStaffId: null,
        UnknownCallerPhone: null, ManualOverrideEnabled: false,
        ManualOverrideTarget: RouteTarget.Admin, ManualOverrideStaffId: null, ManualOverridePhone: null,
        FutureCallsMode: FutureCallsMode.Admin, CreateCallbackTaskOnMissed: true,
        BlacklistEnabled: true, PopupEnabled: true, AsteriskBaseUrl: null, TokenConfigured: false);

    /// <summary>
    /// Wraps a value in the Firestore REST typed form chosen by its runtime type. For example, true
    /// gives booleanValue, and 25L gives integerValue "25", since 64-bit integers travel as decimal
    /// strings. Timestamps are converted to UTC at whole-second precision. Any other type becomes
    /// its ToString() text in stringValue.
    /// </summary>
    private static object Value(object? value) => value switch
    {
        null => new { nullValue = (string?)null },
        bool boolean => new { booleanValue = boolean },
        long number => new { integerValue = number.ToString(CultureInfo.InvariantCulture) },
        DateTimeOffset moment => new { timestampValue = moment.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture) },
        _ => new { stringValue = value.ToString() ?? string.Empty },
    };
}
