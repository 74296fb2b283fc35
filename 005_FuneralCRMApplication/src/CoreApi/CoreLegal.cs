using System.Collections.Generic;
using System.Text.Json;

namespace FuneralCRM.Application.CoreApi;

/// <summary>
/// Legal documents and the privacy consent.
/// </summary>
public static class CoreLegal
{
    /// <summary>Privacy policy edition recorded in the consent (privacy-2026-10-12).</summary>
    public const string PrivacyVersion = "privacy-2026-10-12";
    /// <summary>
    /// Sent as the platform field of the consent payload.
    /// </summary>
    public const string Platform = "windows";

    /// <summary>POST: { privacyAccepted, ageConfirmed, privacyVersion, platform }.</summary>
    public const string ConsentsPath = "/v1/me/consents";
    /// <summary>
    /// Path for the account's notification preferences, next to the consents path.
    /// </summary>
    public const string PushPreferencesPath = "/v1/me/notification-preferences";

    public const string PrivacyUrl = "https://company.example/privacy.html";
    public const string AccountDeletionUrl = "https://company.example/account-deletion/";
    public const string PdEmail = "privacy@company.example";
    /// <summary>
    /// Russian placeholder text shown for a legal document that is not yet published.
    /// </summary>
    public const string PreparingNote =
        "Готовится. Документ проходит проверку юристом и появится здесь после утверждения.";

    /// <summary>
    /// Mandatory data-use explanation.
    /// </summary>
    public const string DataUseIntro =
        "TalneNia не использует рекламные и аналитические трекеры, не показывает рекламу и не продаёт данные. " +
        "Данные организации (заказы, клиенты, документы) хранятся на сервере TalneNia и доступны только сотрудникам " +
        "вашей организации по их ролям.";

    /// <summary>Error code of the 403 returned while consent is missing.</summary>
    public const string ConsentRequiredCode = "consent_required";

    /// <summary>
    /// The flags are fixed to true, so this payload must be built only once CanContinue has
    /// returned true.
    /// </summary>
    public static object ConsentPayload() => new
    {
        // A consent request is sent only after both consents have been given, so both flags are true.
        privacyAccepted = true,
        ageConfirmed = true,
        privacyVersion = PrivacyVersion,
        platform = Platform,
    };

    /// <summary>
    /// Raised when a request is rejected with HTTP 403 and the <c>consent_required</c> code.
    /// </summary>
    public static event System.Action? ConsentRequiredReceived;

    /// <summary>True when the status is 403 and the code is <c>consent_required</c>.</summary>
    public static bool IsConsentRequired(string code, int? status) =>
        status == 403 && code == ConsentRequiredCode;

    /// <summary>Reports a failed request to the shell so it can react to a consent_required marker.</summary>
    public static void NoteFailure(string code, int? status)
    {
        // Fires only for a 403 with consent_required; other failures raise no event, and nothing
        // happens when there are no subscribers.
        if (IsConsentRequired(code, status)) ConsentRequiredReceived?.Invoke();
    }

    /// <summary>True when the signed-in account still has to agree to the current privacy policy.</summary>
    public static bool ConsentRequired(JsonElement me) =>
        me.ValueKind == JsonValueKind.Object && me.TryGetProperty("consents", out var c) &&
        c.ValueKind == JsonValueKind.Object && c.TryGetProperty("required", out var required) &&
        required.ValueKind == JsonValueKind.True;

    /// <summary>
    /// True only when both consents have been confirmed.
    /// </summary>
    public static bool CanContinue(bool privacyAccepted, bool ageConfirmed) =>
        privacyAccepted && ageConfirmed;

    /// <summary>Operator requisites.</summary>
    public static readonly IReadOnlyList<(string Label, string Value)> CompanyLines =
    [
        ("Оператор", "ООО «Образец»"),
        ("УНП", "100000000"),
        ("Адрес", "200000, г. Образцово, ул. Примерная, 1, пом. 1"),
        ("Телефон", "8000 000 00 00"),
        ("Обращения по персональным данным", PdEmail),
    ];

    /// <summary>
    /// Third-party services and the conditions under which data reaches them.
    /// </summary>
    public static readonly IReadOnlyList<(string Service, string Condition)> ThirdPartyServices =
    [
        ("Telegram Bot API", "Если организация настроила бота и чаты, сервер TalneNia передаёт туда уведомления и выбранные для отправки документы. Токен бота хранится на сервере в зашифрованном виде."),
        ("Яндекс Карты", "Ссылки на отзывы и адреса открываются в Яндекс Картах в браузере; поиск адресов выполняет сервер TalneNia через API Яндекса."),
        ("OpenStreetMap", "Ручной выбор точки кладбища загружает общедоступные фрагменты карты. OpenStreetMap получает IP-адрес, имя приложения в User-Agent и координаты запрошенных фрагментов. Токен TalneNia и адрес из формы не передаются; GPS и геокодирование в этом режиме не используются."),
        ("Push-уведомления", "В Windows-версии push не используются: уведомления видны в приложении."),
    ];

    /// <summary>
    /// No terms or refunds document is published, so these stay unset.
    /// </summary>
    public static readonly string? TermsUrl = null;
    /// <summary>
    /// A null value means the document is not published; the UI may show PreparingNote in its
    /// place.
    /// </summary>
    public static readonly string? RefundsUrl = null;

    /// <summary>
    /// Third-party licenses for the bundled components.
    /// </summary>
    public static readonly IReadOnlyList<(string Component, string License)> Licenses =
    [
        ("Microsoft Windows App SDK 2.3.1 (WinUI 3)", "MIT"),
        ("Microsoft.Windows.SDK.BuildTools", "Лицензия Microsoft Windows SDK"),
        (".NET (System.Text.Json, HttpClient)", "MIT"),
        ("Шрифты", "Системный Segoe UI Variable (Microsoft)"),
        ("Иллюстрации и 3D-иконки", "Сгенерированы ИИ, используются TalneNia"),
    ];
}
