/*
 * Immutable records for catalog detail data: counts of hidden links, images and inventory,
 * auto-add parent and child links, images, inventory, and product links paired with their
 * subcategory or size group.
 */
using System.Collections.Generic;

namespace FuneralCRM.Application.CoreApi;

public sealed record CoreCatalogDetailDiagnostics(
    int HiddenSubcategoryLinks,
    int HiddenSizeGroupLinks,
    int HiddenAutoAddLinks,
    int HiddenImages,
    int HiddenInventory);

public sealed record CoreDetailAutoAdd(CoreCatalogRef Record, long ParentId, long ChildId, decimal Quantity);

public sealed record CoreDetailImage(
    CoreCatalogRef Record,
    long ProductId,
    string ContentPath,
    int? SortOrder);

public sealed record CoreDetailInventory(
    CoreCatalogRef Product,
    bool Tracked,
    decimal Quantity,
    int Version);

public sealed record CoreProductSubcategoryChoice(
    CoreDetailProductSubcategory Link,
    CoreDetailSubcategory Subcategory);

/// <summary>
/// Pairs one product size-group link with its group and that group's options, as a read-only list.
/// </summary>
public sealed record CoreProductSizeChoice(
    CoreDetailProductSizeGroup Link,
    CoreDetailSizeGroup Group,
    IReadOnlyList<CoreDetailSizeOption> Options);
