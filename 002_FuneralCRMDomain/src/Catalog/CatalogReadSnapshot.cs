/*
 * Holds one fetched copy of catalog categories, subcategories, products and auto-add links, and
 * filters and sorts its products for browsing without another fetch.
 */
namespace FuneralCRM.Domain.Catalog;

public sealed record CatalogReadAutoAdd(long ParentId,
    long ChildId,
    decimal Quantity,
    int Version);

public sealed record CatalogReadSnapshot(
    IReadOnlyList<CatalogCategory> Categories,
    IReadOnlyList<CatalogSubcategory> Subcategories,
    IReadOnlyList<CatalogReadProduct> Products,
    IReadOnlyList<CatalogReadAutoAdd> AutoAdd,
    DateTimeOffset FetchedAt)
{
    public IReadOnlyList<CatalogReadProduct> SelectProducts(
        long categoryId,
        long? subcategory,
        string? query,
        long? min,
        long? max,
        ProductSort sort)
    {
        // A null query becomes an empty needle, and Contains with an empty string matches every
        // name, so no text filter applies.
        var needle = (query ?? "").Trim();
        // Products hidden from browsing are dropped, restock blocking excludes only stock items,
        // and both price bounds are inclusive.
        var filtered = Products.Where(p =>
            p.CategoryId == categoryId &&
            !p.BrowseHidden &&
            (p.IsNonStock || !p.RestockBlocked) &&
            (!subcategory.HasValue || p.SubcategoryIds.Contains(subcategory.Value)) &&
            p.Name.Contains(needle, StringComparison.OrdinalIgnoreCase) &&
            (!min.HasValue || p.UnitPrice >= min.Value) &&
            (!max.HasValue || p.UnitPrice <= max.Value));
        IOrderedEnumerable<CatalogReadProduct> ordered = sort switch
        {
            ProductSort.PriceAsc => filtered.OrderBy(p => p.UnitPrice),
            ProductSort.NameAsc => filtered.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase),
            _ => filtered.OrderByDescending(p => p.UnitPrice),
        };
        // Ties fall back to ascending Id, so equal prices or names always list in one fixed order.
        return ordered.ThenBy(p => p.Id).ToArray();
    }
}
