namespace FuneralCRM.Domain.Security;

/// <summary>
/// Reason why opening a password-gated settings page failed.
/// </summary>
public enum AdminGateFailure
{
    /// <summary>Password or operator is wrong.</summary>
    WrongPassword,

    /// <summary>No settings password is configured.</summary>
    NotConfigured,

    /// <summary>Role is not allowed.</summary>
    Forbidden,

    /// <summary>Transport failure.</summary>
    Offline,

    /// <summary>Any other failure.</summary>
    Unknown
}
