/*
 * Read models for catalog products and a catalog snapshot, plus static projections that filter and
 * order catalog data for display. Workers do not see service categories. Categories and
 * subcategories are ordered by sort order, then most recent update, then id. Products are filtered
 * by category, restock blocking, subcategory, name search and price range, then sorted by the
 * requested order.
 */
using FuneralCRM.Domain.Security;

namespace FuneralCRM.Domain.Catalog;

public sealed record CatalogReadProduct(
    long Id,
    long CategoryId,
    string Name,
    long UnitPrice,
    string CoverUrl,
    IReadOnlyList<long> SubcategoryIds,
    decimal? StockQuantity,
    bool IsService,
    bool RestockBlocked,
    long? CostPrice,
    long? SalaryDriverAmount,
    long? SalaryBrigadeAmount,
    long? SalarySanitaryAmount,
    long? SalaryWorkerAmount,
    int Version,
    bool StockTracked = true,
    bool BrowseHidden = false)
{
    public string FormattedPrice => Money.Format(UnitPrice);

    /// <summary>
    /// A product counts as non-stock when it is a service or its stock is not tracked, and
    /// StockTracked defaults to true.
    /// </summary>
    public bool IsNonStock => IsService || !StockTracked;
}

public sealed record CatalogSnapshot(
    IReadOnlyList<CatalogCategory> Categories,
    IReadOnlyList<CatalogSubcategory> Subcategories,
    IReadOnlyList<CatalogProduct> Products,
    IReadOnlyList<CatalogAutoAddLink> AutoAdd,
    bool CanEditCatalog,
    bool CanUseCart,
    DateTimeOffset SynchronizedAtUtc);

public static class CatalogProjection
{
    public static IReadOnlyList<CatalogCategory> Categories(IEnumerable<CatalogCategory> source, UserRole role) =>
        source.Where(category => role != UserRole.Worker
                || !(category.ItemType is { } itemType ? itemType == "SERVICE" : CatalogRules.IsServices(category.Id)))
            .OrderBy(category => category.SortOrder)
            .ThenByDescending(category => category.UpdatedAt)
            .ThenBy(category => category.Id)
            .ToArray();

    public static IReadOnlyList<CatalogSubcategory> Subcategories(IEnumerable<CatalogSubcategory> source, long categoryId) =>
        source.Where(item => item.CategoryId == categoryId)
            .OrderBy(item => item.SortOrder)
            .ThenByDescending(item => item.UpdatedAt)
            .ThenBy(item => item.Id)
            .ToArray();

    public static CatalogCategory? Category(IEnumerable<CatalogCategory> source, long categoryId) =>
        source.FirstOrDefault(category => category.Id == categoryId);

    public static IReadOnlyList<CatalogProduct> Products(IEnumerable<CatalogProduct> source, long categoryId, long? subcategoryId, string? searchQuery, long? minPriceKopecks, long? maxPriceKopecks, ProductSort sort)
    {
        var isNonStock = CatalogRules.IsNonStock(categoryId);
        var query = Normalize(searchQuery);
        // The UpdatedAt and Id ordering only sets the input order. The later OrderBy calls are
        // stable, so products tied on price or name stay newest first, then by id.
        var filtered = source.Where(product => product.CategoryId == categoryId)
            .OrderByDescending(product => product.UpdatedAt)
            .ThenBy(product => product.Id)
            .Where(product => isNonStock || !product.RestockBlocked)
            .Where(product => subcategoryId is not { } subcategory || product.SubcategoryIds.Contains(subcategory))
            .Where(product => query.Length == 0 || Normalize(product.Name).Contains(query, StringComparison.Ordinal))
            .Where(product => minPriceKopecks is not { } minimum || product.UnitPrice >= minimum)
            .Where(product => maxPriceKopecks is not { } maximum || product.UnitPrice <= maximum);
        // Any sort value other than PriceAsc or NameAsc falls back to price descending.
        IOrderedEnumerable<CatalogProduct> ordered = sort switch
        {
            ProductSort.PriceAsc => filtered.OrderBy(product => product.UnitPrice),
            ProductSort.NameAsc => filtered.OrderBy(product => product.Name.ToLowerInvariant(), StringComparer.Ordinal),
            _ => filtered.OrderByDescending(product => product.UnitPrice)
        };
        return ordered.ToArray();
    }

    public static bool CanOpenCategory(UserRole role, long categoryId) => CatalogRules.IsVisibleTo(role, categoryId);

    /// <summary>
    /// Null becomes empty, and only lowercase letters and digits are kept, so spaces and
    /// punctuation are removed.
    /// </summary>
    private static string Normalize(string? value) => new string((value ?? string.Empty).Trim().ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
}
