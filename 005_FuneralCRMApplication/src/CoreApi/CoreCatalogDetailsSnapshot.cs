/*
 * Holds one fetched copy of a scope's catalog lists, with diagnostics and fetch time, and builds a
 * single product's details by joining those flat lists on local ids. It only reads the lists and
 * never changes them.
 */
using FuneralCRM.Domain;

namespace FuneralCRM.Application.CoreApi;

public sealed record CoreCatalogDetailsSnapshot(
    CoreDataScope Scope,
    IReadOnlyList<CoreDetailCategory> Categories,
    IReadOnlyList<CoreDetailProduct> Products,
    IReadOnlyList<CoreDetailSubcategory> Subcategories,
    IReadOnlyList<CoreDetailSizeGroup> SizeGroups,
    IReadOnlyList<CoreDetailSizeOption> SizeOptions,
    IReadOnlyList<CoreDetailProductSubcategory> ProductSubcategories,
    IReadOnlyList<CoreDetailProductSizeGroup> ProductSizeGroups,
    IReadOnlyList<CoreDetailAutoAdd> AutomaticAdditions,
    IReadOnlyList<CoreDetailImage> Images,
    IReadOnlyList<CoreDetailInventory> Inventory,
    CoreCatalogDetailDiagnostics Diagnostics,
    DateTimeOffset FetchedAt,
    long? SessionGeneration = null,
    string? AuthorityStamp = null)
{
    /// <summary>
    /// A missing product throws product_unavailable. A repeated product id, or a category,
    /// subcategory or size group that is missing or repeated, makes Single or SingleOrDefault throw
    /// instead.
    /// </summary>
    public CoreProductDetails ProductDetails(long productId)
    {
        CoreDetailProduct product = Products.SingleOrDefault(p =>
            p.Record.LocalId == productId)
            ?? throw new CoreApiException("product_unavailable");

        return new CoreProductDetails(
            product,
            Categories.Single(c => c.Record.LocalId == product.CategoryId),
            Inventory.SingleOrDefault(i => i.Product.LocalId == productId),
            [.. ProductSubcategories
                .Where(l => l.ProductId == productId)
                .Select(l => new CoreProductSubcategoryChoice(
                    l,
                    Subcategories.Single(s =>
                        s.Record.LocalId == l.SubcategoryId)))],
            [.. ProductSizeGroups
                .Where(l => l.ProductId == productId)
                .Select(l => new CoreProductSizeChoice(
                    l,
                    SizeGroups.Single(g => g.Record.LocalId == l.GroupId),
                    [.. SizeOptions.Where(o => o.GroupId == l.GroupId)]))],
            [.. AutomaticAdditions.Where(a => a.ParentId == productId)],
            [.. Images.Where(i => i.ProductId == productId)
                .OrderBy(i => i.SortOrder ?? 0)
                .ThenBy(i => i.Record.ServerId, StringComparer.Ordinal)]);
    }
}
