namespace FuneralCRM.Application.Presentation;

/// <summary>
/// Which backend a screen's data comes from.
/// </summary>
public enum PresentationBackend
{
    /// <summary>
    /// Legacy Firebase path.
    /// </summary>
    LegacyFirebase,
    /// <summary>
    /// Core API path.
    /// </summary>
    CoreApi
}

/// <summary>
/// Why presented data must be dropped.
/// </summary>
public enum PresentationInvalidation
{
    /// <summary>
    /// User signed out or switched account.
    /// </summary>
    SessionEnded,
    /// <summary>
    /// Credentials expired; a new sign-in is required.
    /// </summary>
    AuthenticationExpired
}

/// <summary>
/// The country setup a view opened under; compared by value when the context is validated.
/// </summary>
public sealed record PresentationCountry(string CountryCode, string CountryPackVersion, int SchemaVersion, string Currency, string Timezone);
