namespace FuneralCRM.Application.Authentication;

/// <summary>
/// How a login attempt stood when it stopped — carried as the state-change
/// notification's payload, because the notification alone does not say what
/// the page should do about it.
/// </summary>
public enum LoginOutcome
{
    /// <summary>
    /// Every phase completed and the shell can be shown.
    /// </summary>
    Success,

    /// <summary>The input failed validation; nothing was attempted.</summary>
    ValidationFailed,

    /// <summary>The e-mail or password was not accepted.</summary>
    AuthenticationFailed,
    /// <summary>
    /// The credentials were valid but the account has been switched off.
    /// </summary>
    AccountDisabled,

    /// <summary>A login was already running; the call collapsed to a no-op.</summary>
    AlreadyInProgress,

    /// <summary>
    /// The tenant refused access to this account.
    /// </summary>
    TenantAccessDenied,
    /// <summary>
    /// The tenant exists but its service is not active.
    /// </summary>
    SubscriptionInactive,
    /// <summary>
    /// The tenant could not be resolved for a reason other than denial or an inactive subscription.
    /// </summary>
    TenantResolutionFailed,

    /// <summary>Firebase's refresh endpoint failed transiently — token stays.</summary>
    TokenRefreshFailed,

    /// <summary>
    /// The previous account's data could not be erased, so entering under a
    /// different one is refused.
    /// </summary>
    LocalDataResetFailed
}
