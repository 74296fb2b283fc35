using System.Collections.Immutable;

namespace FuneralCRM.Application.CoreApi;

public enum CoreCatalogFamily
{
    Categories, Products, Subcategories, SizeGroups, SizeOptions,
    ProductSubcategories, ProductSizeGroupLinks, ProductAutoAdd
}

/// <summary>
/// Archive and Restore are each other's inverse. Put and Patch appear only on link families.
/// </summary>
public enum CoreCatalogOperation { Save, Archive, Restore, Put, Patch }

/// <summary>
/// Applied and Cancelled are the only terminal states. Unknown means the send's outcome was never
/// proved.
/// </summary>
public enum CoreCatalogStoredState
{
    Prepared, Unknown, Conflict, CancelRequested, Applied, Cancelled
}

/// <summary>
/// Records what the server readback proved, separate from the stored state.
/// </summary>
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

/// <summary>
/// ArchivedConfirmed means the readback showed the record as archived, rather than the read having
/// failed.
/// </summary>
public enum CoreCatalogReadbackState { Current, ArchivedConfirmed, Unavailable }

/// <summary>Type-stable replacement body. Unknown source fields cannot travel.</summary>
public sealed record CoreCatalogRawForm(ImmutableDictionary<CoreCatalogKey, string> Fields);

/// <summary>
/// Identifies which version of the record the edits were made against. VersionBasis is compared
/// when the draft is bound again.
/// </summary>
public sealed record CoreCatalogReadFloor(
    CoreCatalogFamily Family,
    string Id,
    string ReadIdentity,
    string VersionBasis,
    CoreCatalogReadbackState ReadbackState);

/// <summary>Captured readiness. Display data and fingerprints may be reviewed locally.</summary>
public sealed record CoreCatalogBasis(
    CoreCatalogReadFloor Floor,
    CoreCatalogRawForm Edits,
    string? CoverContentType);

public sealed record CoreCatalogStoredDraft(
    CoreDataScope Scope,
    long Revision,
    string? CurrentBaseOrderId,
    string ProposedEntryId,
    CoreCatalogFamily Family,
    CoreCatalogBasis? Base);

/// <summary>
/// Frozen command. FixedNewId keeps a create on the same id across retries.
/// </summary>
public sealed record CoreCatalogStoredCommand(
    CoreDataScope Scope,
    long Revision,
    CoreCatalogFamily Family,
    string ArchiveCommandId,
    CoreCatalogOperation Operation,
    CoreCatalogStoredState State,
    string TargetId,
    CoreCatalogBasis? Basis,
    string? FixedNewId,
    decimal? InitialQuantity,
    CoreCatalogProofState Proof);

/// <summary>
/// Archived draft, with the floor it started from, kept so it can be restored.
/// </summary>
public sealed record CoreCatalogDraftCopy(
    string Id,
    CoreDataScope Scope,
    long Revision,
    CoreCatalogFamily Family,
    object? Display,
    CoreCatalogReadFloor Original,
    CoreCatalogBasis? ArchivedBasis,
    CoreCatalogStoredCommand? Command);
