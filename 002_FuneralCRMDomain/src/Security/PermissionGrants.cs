using System;

namespace FuneralCRM.Domain.Security;

/// <summary>
/// Флаги доступа к финансам/телефонам клиентов.
/// </summary>
public sealed record PermissionGrants(
    bool CanSeeClientPhone,
    bool CanSeeFinancials,
    DateTimeOffset? RefreshedAtUtc = null)
{
    /// <summary>Срок, в течение которого кэшированные grants считаются свежими.</summary>
    public static readonly TimeSpan CacheLifetime = TimeSpan.FromHours(24);

    /// <summary>
    /// Без grant.
    /// </summary>
    public static PermissionGrants None { get; } = new(false, false);

    /// <summary>
    /// Свежи, если обновлены не позже <paramref name="nowUtc"/> и не раньше, чем <see cref="CacheLifetime"/> назад.
    /// </summary>
    public bool IsFresh(DateTimeOffset nowUtc) =>
        RefreshedAtUtc is { } refreshed && nowUtc >= refreshed
        && nowUtc - refreshed < CacheLifetime;
}
