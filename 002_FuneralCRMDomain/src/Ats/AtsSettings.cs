namespace FuneralCRM.Domain.Ats;

/// <summary>
/// The read model of a tenant's one AITS — the full routing set,
/// blacklist/activity toggles and the token-set flag, with the secret itself
/// never readable. Every field defaults to the fresh-config values.
/// </summary>
/// <param name="Enabled">
/// Whether new calls are routed by the AITS/CRM at all — false means no AITS
/// call reaches this tenant until flipped back on.
/// </param>
/// <param name="AdminPhone">
/// The branch admin's phone as the operator typed it.
/// </param>
/// <param name="SecondAdminPhone">
/// An optional second admin phone.
/// </param>
/// <param name="ManagerPhone">
/// The manager's phone.
/// </param>
/// <param name="NoAnswerTimeout">
/// Seconds the route waits before falling back.
/// </param>
/// <param name="UnknownCallerRoute">
/// Where a call from an unknown number is delivered (default
/// <see cref="RouteTarget.Admin"/>).
/// </param>
/// <param name="UnknownCallerStaffId">
/// The AITS-known staff id the unknown-caller route targets, if any.
/// </param>
/// <param name="UnknownCallerPhone">
/// The phone the unknown-caller route targets, if any.
/// </param>
/// <param name="ManualOverrideEnabled">
/// "В обход ИИ" — the turn-AI-off switch.
/// </param>
/// <param name="ManualOverrideTarget">
/// The target paired with the "В обход ИИ" switch (default
/// <see cref="RouteTarget.Admin"/>).
/// </param>
/// <param name="ManualOverrideStaffId">
/// The AITS-known staff id the manual override targets, if any.
/// </param>
/// <param name="ManualOverridePhone">
/// The phone the manual override targets, if any.
/// </param>
/// <param name="FutureCallsMode">
/// What happens to new calls when the AITS is off.
/// </param>
/// <param name="CreateCallbackTaskOnMissed">
/// Create a follow-up task on a missed answer.
/// </param>
/// <param name="BlacklistEnabled">
/// Whether the AITS runs its stored blacklist on this tenant.
/// </param>
/// <param name="PopupEnabled">
/// Whether the AITS shows the incoming-call popup.
/// </param>
/// <param name="AsteriskBaseUrl">
/// The optional AITS base URL.
/// </param>
/// <param name="TokenConfigured">
/// Whether a bearer token is currently set — the secret itself is write-only
/// and never crosses this type.
/// </param>
public sealed record AtsSettings(
    bool Enabled = false,
    string? AdminPhone = null,
    string? SecondAdminPhone = null,
    string? ManagerPhone = null,
    int NoAnswerTimeout = 25,
    RouteTarget UnknownCallerRoute = RouteTarget.Admin,
    string? UnknownCallerStaffId = null,
    string? UnknownCallerPhone = null,
    bool ManualOverrideEnabled = false,
    RouteTarget ManualOverrideTarget = RouteTarget.Admin,
    string? ManualOverrideStaffId = null,
    string? ManualOverridePhone = null,
    FutureCallsMode FutureCallsMode = FutureCallsMode.Admin,
    bool CreateCallbackTaskOnMissed = true,
    bool BlacklistEnabled = true,
    bool PopupEnabled = true,
    string? AsteriskBaseUrl = null,
    bool TokenConfigured = false);
