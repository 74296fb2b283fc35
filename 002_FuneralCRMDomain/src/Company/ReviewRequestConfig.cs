namespace FuneralCRM.Domain.Company;

/// <summary>
/// The funeral company's review-request settings: the on/off switch, whether a provider login is
/// configured, and the message text.
/// </summary>
public sealed record ReviewRequestConfig(
    bool Enabled = false,
    bool ProviderConfigured = false,
    string MessageTemplate = ReviewRules.DefaultTemplate);
