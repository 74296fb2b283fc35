/*
 * Turns catalog drafts into write commands after checking that the session still matches the
 * record's scope, generation and cache stamp, and that the organization has the permission the
 * record's family needs. New makes a version-0 basis for a fresh record. Category merges submitted
 * fields into the stored ones, while Product keeps only fields that changed. Both then hand off to
 * Build, which serializes commandId, version, the sorted data and an optional initial quantity to
 * UTF-8 JSON and captures the result as a command. The records at the end carry read-back, receipt
 * and copy views.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Encodings.Web;

namespace FuneralCRM.Application.CoreApi;

public static class CoreCatalogWritePlan
{
    public static CoreCatalogBasis New(CoreSnapshot session, CoreCatalogFamily family, string? id = null)
    {
        CoreAmendmentBase.RequireSession(session);
        // When no id is supplied a new GUID is used; a supplied id must be in hyphenated "D" form
        // or the call throws invalid_catalog_new_id.
        var value = id ?? Guid.NewGuid().ToString();
        if (!Guid.TryParseExact(value, "D", out _))
            throw new CoreApiException("invalid_catalog_new_id");
        // The basis starts at version 0, not archived and with no fields, and takes the session's
        // generation and cache stamp so ValidateAuthority rejects it once the session changes.
        return new(new(session.Credentials.User.Id, session.TenantId), family, value, 0, false,
            session.Generation, session.CacheStamp, ImmutableDictionary<CoreCatalogKey,CoreCatalogValue>.Empty);
    }

    public static void ValidateAuthority(CoreSnapshot session, CoreCatalogBasis original)
    {
        CoreAmendmentBase.RequireSession(session);
        original.Validate();
        // 9007199254740991 is 2^53−1, the largest integer a JSON double holds exactly, so a basis
        // at that version cannot move to a higher version safely.
        if (original.Version >= 9007199254740991L)
            throw new CoreApiException("catalog_version_exhausted");
        var scope = new CoreDataScope(session.Credentials.User.Id, session.TenantId);
        // User, tenant, generation and stamp must all match; a basis read under any other session
        // is refused.
        if (original.Scope != scope || original.Generation != session.Generation || original.AuthorityStamp != session.CacheStamp)
            throw new CoreApiException("scope_mismatch");
        var organization = session.Context.Organization;
        if (!organization.Service.CanWrite)
            throw new CoreApiException("service_read_only");
        // Size groups and size options also accept canEditSizeGroups, the other listed families
        // need canManageCatalog, and any unlisted family is denied.
        var permitted = original.Family switch
        {
            CoreCatalogFamily.Categories or CoreCatalogFamily.Subcategories or
            CoreCatalogFamily.ProductSubcategories or CoreCatalogFamily.ProductSizeGroupLinks or
            CoreCatalogFamily.ProductAutoAdd => organization.Perms.Contains("canManageCatalog"),
            CoreCatalogFamily.SizeGroups or CoreCatalogFamily.SizeOptions =>
                organization.Perms.Contains("canManageCatalog") || organization.Perms.Contains("canEditSizeGroups"),
            CoreCatalogFamily.Products => organization.Perms.Contains("canManageCatalog"),
            _ => false
        };
        if (!permitted)
            throw new CoreApiException("forbidden");
    }

    public static CoreCatalogCommand Category(CoreSnapshot session, CoreCategoryDraft draft, string commandId, CoreCatalogOperation operation = CoreCatalogOperation.Save)
    {
        var basis = draft.Original.Basis;
        if (basis.Family != CoreCatalogFamily.Categories || draft.Revision < 1)
            throw new CoreApiException("invalid_catalog_draft");
        ValidateAuthority(session, basis);
        draft.Form.ValidateStorage(basis.Family);
        // Save needs a record that is not archived, Archive needs an existing record that is not
        // archived, and Restore needs an existing archived record; for example, Archive on version
        // 0 throws.
        if (operation is not (CoreCatalogOperation.Save or CoreCatalogOperation.Archive or CoreCatalogOperation.Restore) ||
            operation != CoreCatalogOperation.Save && basis.Version == 0 ||
            operation == CoreCatalogOperation.Save && basis.Archived ||
            operation == CoreCatalogOperation.Archive && basis.Archived ||
            operation == CoreCatalogOperation.Restore && !basis.Archived)
            throw new CoreApiException("invalid_catalog_operation");
        // For Archive and Restore the data stays null, so Build leaves the "data" key out of the
        // payload.
        Dictionary<CoreCatalogKey,CoreCatalogValue>? data = null;
        if (operation == CoreCatalogOperation.Save)
        {
            data = basis.Fields.ToDictionary(); // start from the stored fields, then overlay the submitted fields
            foreach (var submitted in draft.Form.Fields)
            {
                // An omitted field is removed from the stored set, so a category save sends the
                // whole resulting field set rather than a patch.
                if (submitted.Value.Presence == CoreCheckoutPresence.Omitted) data.Remove(submitted.Key);
                else
                    data[submitted.Key] = CoreCatalogWriteSchema.Parse(basis.Family, submitted.Key, submitted.Value, basis.Scope.TenantId);
            }
            CoreCatalogWriteSchema.Required(basis.Family, data, true);
            // A new category must carry a non-null item type.
            if (basis.Version == 0 && (!data.TryGetValue(CoreCatalogKey.ItemType, out var type) || type.IsNull))
                throw new CoreApiException("catalog_type_required");
        }
        return Build(basis, commandId, operation, data);
    }

    public static CoreCatalogCommand Product(CoreSnapshot session, CoreProductDraft draft, string commandId, decimal? initialQuantity = null)
    {
        var basis = draft.Original.Basis;
        if (basis.Family != CoreCatalogFamily.Products || draft.Revision < 1)
            throw new CoreApiException("invalid_catalog_draft");
        // An initial quantity is accepted only for a new product and only from 0 to 1,000,000,000
        // inclusive.
        if (initialQuantity is { } quantity && (basis.Version != 0 || quantity < 0 || quantity > 1_000_000_000m))
            throw new CoreApiException("invalid_initial_quantity");
        ValidateAuthority(session, basis);
        draft.Form.ValidateStorage(basis.Family);
        var canSeeFinancial = CoreCatalogWriteSchema.CanSeeFinancial(session);
        var original = CoreCatalogRawForm.From(basis);
        var data = new Dictionary<CoreCatalogKey,CoreCatalogValue>();
        foreach (var submitted in draft.Form.Fields)
        {
            if (submitted.Value.Presence == CoreCheckoutPresence.Omitted) continue;
            // Financial fields are dropped when the session may not see them.
            if (!canSeeFinancial && CoreCatalogWriteSchema.Financial(submitted.Key))
                continue; // hidden values are never reconstructed or submitted
            // For an existing product, a field equal to its stored raw value is skipped, so the
            // Patch carries only real changes.
            if (basis.Version > 0 && original.Fields.GetValueOrDefault(submitted.Key) == submitted.Value)
                continue;
            data[submitted.Key] = CoreCatalogWriteSchema.Parse(basis.Family, submitted.Key, submitted.Value, basis.Scope.TenantId);
        }
        if (basis.Version == 0) CoreCatalogWriteSchema.Required(basis.Family, data, true);
        // For example, resubmitting an unchanged form of an existing product leaves no data and
        // throws here.
        if (data.Count == 0) throw new CoreApiException("catalog_no_changes");
        return Build(basis, commandId, basis.Version == 0 ? CoreCatalogOperation.Put : CoreCatalogOperation.Patch,
            data, initialQuantity);
    }

    internal static CoreCatalogCommand Build(
        CoreCatalogBasis basis,
        string commandId,
        CoreCatalogOperation operation,
        Dictionary<CoreCatalogKey,CoreCatalogValue>? data,
        decimal? initialQuantity = null)
    {
        // The command id must always be in "D" form, but the entity id is checked only for new
        // records.
        if (!Guid.TryParseExact(commandId, "D", out _) || basis.Version == 0 && !Guid.TryParseExact(basis.Id, "D", out _))
            throw new CoreApiException("invalid_catalog_new_id");
        var values = new Dictionary<string,object?>
        {
            ["commandId"] = commandId,
            ["version"] = basis.Version
        };
        if (data is not null)
        {
            // Sorting by key makes equal data produce identical payload bytes, and each key is
            // written under its wire name.
            values["data"] = data.OrderBy(p => p.Key)
                .ToDictionary(p => CoreCatalogWriteSchema.Wire(p.Key), p => p.Value.WireValue());
        }
        if (initialQuantity is { } quantity) values["initialQuantity"] = quantity;
        var payload = JsonSerializer.SerializeToUtf8Bytes(values,
            new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        return CoreCatalogCommand.Capture(
            basis.Scope,
            basis.Family,
            basis.Id,
            commandId,
            operation,
            payload);
    }
}

public sealed record CoreCatalogReadbackRecord(
    CoreCatalogFamily Family,
    string Id,
    long Version,
    bool Archived,
    ImmutableDictionary<CoreCatalogKey,CoreCatalogValue> Fields);

public sealed record CoreCatalogReceiptView(
    string CommandId,
    CoreCatalogFamily Family,
    string EntityId,
    CoreCatalogOperation Operation,
    CoreCatalogStoredState State,
    CoreCatalogProof Proof);

/// <summary>
/// Record is optional and defaults to null.
/// </summary>
public sealed record CoreCatalogReadback(
    CoreCatalogReceiptView Receipt,
    CoreCatalogReadbackState State,
    CoreCatalogReadbackRecord? Record = null);

/// <summary>
/// A copy view pairs a saved draft with its reason, creation time and the command that made it.
/// </summary>
public sealed record CoreCatalogCopyView(
    string Id,
    string Reason,
    DateTimeOffset CreatedAt,
    string CommandId,
    CoreCatalogDraftView Draft);
