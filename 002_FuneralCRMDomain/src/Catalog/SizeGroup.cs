/*
 * A named size group whose update time defaults to DateTimeOffset's default.
 */
namespace FuneralCRM.Domain.Catalog;

public sealed record SizeGroup(long Id, string Name, DateTimeOffset UpdatedAt = default);
