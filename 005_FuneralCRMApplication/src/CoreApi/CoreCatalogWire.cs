/*
 * Immutable records pair a catalog entry's local id, server id and version with category details.
 */
namespace FuneralCRM.Application.CoreApi;
public sealed record CoreCatalogRef(long LocalId, string ServerId, int Version);
public sealed record CoreDetailCategory(CoreCatalogRef Record, string Name, string ItemType, string? CoverPath, int? SortOrder, bool? StockTracked = null);
