/*
 * Holds catalog records tied to a scope, generation and authority stamp, and the drafts built on
 * them. The write schema imports a bound JSON record into a basis for the category or product
 * family, and the basis checks its own fields. A raw form is built from a basis's values and
 * checked separately for storage. Both can drop financial fields.
 */
using System.Collections.Immutable;
using System.Text.Json;
using FuneralCRM.Domain;

namespace FuneralCRM.Application.CoreApi;

public sealed record CoreCatalogBoundRecord(CoreDataScope Scope, long Generation, string AuthorityStamp, JsonElement Record);
public sealed record CoreCatalogBasis(CoreDataScope Scope, CoreCatalogFamily Family, string Id, long Version, bool Archived, long Generation, string AuthorityStamp, ImmutableDictionary<CoreCatalogKey, CoreCatalogValue> Fields)
{
    public void Validate()
    {
        CoreOrderIntent.Id(Id);
        // Version must lie between 0 and 2^53−1, generation must be at least 1, and the stamp must
        // be non-empty. Any failure throws invalid_catalog_original.
        if (Version is < 0 or > 9007199254740991 || !Enum.IsDefined(Family) || Generation < 1 || string.IsNullOrEmpty(AuthorityStamp)) throw new CoreApiException("invalid_catalog_original");
        foreach (var p in Fields) CoreCatalogWriteSchema.ValidateValue(Family, p.Key, p.Value, Scope.TenantId);
        // Only a version above zero requires the family's required fields and, for products, a
        // record that is not archived. Version 0 skips both checks.
        if (Version > 0)
        {
            CoreCatalogWriteSchema.Required(Family, Fields, false);
            if (Family == CoreCatalogFamily.Products && Archived) throw new CoreApiException("invalid_catalog_original");
        }
    }
    /// <summary>
    /// When financial is false, keys the schema marks financial are removed. When it is true, every
    /// field is kept.
    /// </summary>
    public ImmutableDictionary<CoreCatalogKey, CoreCatalogValue> Project(bool financial) => Fields.Where(p => financial || !CoreCatalogWriteSchema.Financial(p.Key)).ToImmutableDictionary();
}
public sealed record CoreCategoryOriginal(CoreCatalogBasis Basis)
{
    public static CoreCategoryOriginal Import(CoreSnapshot session, CoreCatalogBoundRecord record) => new(CoreCatalogWriteSchema.Import(session, record, CoreCatalogFamily.Categories));
}
public sealed record CoreProductOriginal(CoreCatalogBasis Basis)
{
    public static CoreProductOriginal Import(CoreSnapshot session, CoreCatalogBoundRecord record) => new(CoreCatalogWriteSchema.Import(session, record, CoreCatalogFamily.Products));
}
public sealed record CoreCatalogRawForm(ImmutableDictionary<CoreCatalogKey, CoreCheckoutRawValue> Fields)
{
    public static CoreCatalogRawForm From(CoreCatalogBasis basis) => new(basis.Fields.ToImmutableDictionary(p => p.Key, p => p.Value.Raw()));
    public CoreCatalogRawForm Project(bool financial) => new(Fields.Where(p => financial || !CoreCatalogWriteSchema.Financial(p.Key)).ToImmutableDictionary());
    public void ValidateStorage(CoreCatalogFamily family)
    {
        // One disallowed key, an undefined presence, text over 64000 characters or a set imported
        // instant rejects the whole form.
        foreach (var field in Fields)
            if (!CoreCatalogWriteSchema.Allowed(family).Contains(field.Key) || !Enum.IsDefined(field.Value.Presence) || (field.Value.Text?.Length > 64000) || field.Value.ImportedInstant is not null) throw new CoreApiException("invalid_catalog_draft");
    }
}
public sealed record CoreCategoryDraft(CoreCategoryOriginal Original, long Revision, CoreCatalogRawForm Form)
{
    public CoreCategoryView Project() => new(Original.Basis, Revision, Form);
}
