/*
 * Carries one product's details as built by CoreCatalogDetailsSnapshot.ProductDetails, where
 * Inventory is null when no row matches.
 */
namespace FuneralCRM.Application.CoreApi;

public sealed record CoreProductDetails(
    CoreDetailProduct Product,
    CoreDetailCategory Category,
    CoreDetailInventory? Inventory,
    IReadOnlyList<CoreProductSubcategoryChoice> Subcategories,
    IReadOnlyList<CoreProductSizeChoice> SizeGroups,
    IReadOnlyList<CoreDetailAutoAdd> AutomaticAdditions,
    IReadOnlyList<CoreDetailImage> Images);
