/*
 * Category record; a null StockTracked falls back to the CatalogRules.IsStockTracked default set.
 */
namespace FuneralCRM.Domain.Catalog;

public sealed record CatalogCategory(long Id, string Name, string? CoverUrl, long SortOrder, DateTimeOffset UpdatedAt,
    string? ItemType = null, bool? StockTracked = null);
