/*
 * Enumerations for catalog commands: the record families a command can touch, its operation, its
 * stored and proved states, the kinds of field value, the field keys and the readback states.
 */
using System.Collections.Immutable;

namespace FuneralCRM.Application.CoreApi;

public enum CoreCatalogFamily
{
    Categories, Products, Subcategories, SizeGroups, SizeOptions,
    ProductSubcategories, ProductSizeGroupLinks, ProductAutoAdd
}

public enum CoreCatalogOperation { Save, Archive, Restore, Put, Patch }

/// <summary>
/// Beyond the three proof states Unknown, Applied and Cancelled, a stored command can also be
/// Prepared, in Conflict or CancelRequested.
/// </summary>
public enum CoreCatalogStoredState
{
    Prepared, Unknown, Conflict, CancelRequested, Applied, Cancelled
}

public enum CoreCatalogProofState { Unknown, Applied, Cancelled }

public enum CoreCatalogValueKind { Text, Money, Integer, Boolean, Quantity }

public enum CoreCatalogKey
{
    Name, CoverUri, SortOrder, ItemType, CategoryId, UnitPrice, Deleted,
    CostPrice, Unit, Description, AutoTaskText, SalaryDriverAmount,
    SalaryBrigadeAmount, SalarySanitaryAmount, SalaryWorkerAmount,
    ExcludeFromSalaryPercent, AutoTaskEnabled, AutoTaskReminderMinutes,
    GroupId, ExtraPrice, ProductId, SubcategoryId, ParentProductId,
    ChildProductId, Qty
}

public enum CoreCatalogReadbackState { Current, ArchivedConfirmed, Unavailable }
