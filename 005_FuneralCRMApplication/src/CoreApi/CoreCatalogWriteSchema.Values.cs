using System.Text.RegularExpressions;

namespace FuneralCRM.Application.CoreApi;

public static partial class CoreCatalogWriteSchema
{
    private static readonly Regex PrivateFile = new(@"\A/v1/tenants/([0-9a-f-]{36})/files/[0-9a-f-]{36}/content\z", RegexOptions.CultureInvariant);

    /// <summary>
    /// Checks one typed value against its family and key, whether it was parsed from the form or
    /// read from a stored record: the key must belong to the family and the value must have the
    /// key's kind. A non-null reference must be an identifier, the item type PRODUCT or SERVICE,
    /// and a cover a private file of the given tenant.
    /// </summary>
    public static void ValidateValue(CoreCatalogFamily family, CoreCatalogKey key, CoreCatalogValue value, string tenant)
    {
        if (!Allowed(family).Contains(key) || value.Kind != Kind(key))
            throw new CoreApiException("invalid_catalog_field:" + Wire(key));
        if (value.IsNull) return;
        switch (key)
        {
            case CoreCatalogKey.CategoryId or CoreCatalogKey.ProductId or CoreCatalogKey.SubcategoryId or CoreCatalogKey.GroupId
                or CoreCatalogKey.ParentProductId or CoreCatalogKey.ChildProductId:
                CoreOrderIntent.Id(value.Text ?? "");
                break;
            case CoreCatalogKey.ItemType when value.Text is not ("PRODUCT" or "SERVICE"):
                throw new CoreApiException("invalid_catalog_field:" + Wire(key));
            case CoreCatalogKey.CoverUri when PrivateFile.Match(value.Text ?? "") is not { Success: true } m || m.Groups[1].Value != tenant:
                throw new CoreApiException("invalid_catalog_field:" + Wire(key));
        }
    }
}
