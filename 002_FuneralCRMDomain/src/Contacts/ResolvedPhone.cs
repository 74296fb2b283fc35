namespace FuneralCRM.Domain.Contacts;

/// <summary>
/// Phone view resolved for one reader.
/// </summary>
public sealed record ResolvedPhone(string? Phone, string? PhoneMasked)
{
    /// <summary>
    /// Shared instance returned when there is nothing to show; it is immutable, so sharing is
    /// harmless.
    /// </summary>
    public static ResolvedPhone None { get; } = new ResolvedPhone(null, null);
}
