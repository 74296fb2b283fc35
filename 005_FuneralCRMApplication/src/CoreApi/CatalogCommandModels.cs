namespace FuneralCRM.Application.CoreApi;

/// <summary>Product draft pairs the product original with its revision and raw form.</summary>
public sealed record CoreProductDraft(CoreProductOriginal Original, long Revision, CoreCatalogRawForm Form)
{
    /// <summary>
    /// The revision is copied unchanged, and the basis fields and raw form are both projected with
    /// the same flag, so financial fields are either kept in both or dropped from both.
    /// </summary>
    public CoreProductView Project(bool financial) => new(Original.Basis with { Fields = Original.Basis.Project(financial) }, Revision, Form.Project(financial));
}

/// <summary>Category view pairs basis/revision/form.</summary>
public sealed record CoreCategoryView(CoreCatalogBasis Original, long Revision, CoreCatalogRawForm Form);

/// <summary>Product view pairs basis/revision/form.</summary>
public sealed record CoreProductView(CoreCatalogBasis Original, long Revision, CoreCatalogRawForm Form);
