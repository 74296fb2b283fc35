/*
 * Validates a supplier catalog page received as JSON and turns it into immutable records, throwing
 * an "invalid_supplier_catalog" error on any deviation. Parse walks the root, each item, its shop
 * and its offer, using Fields to demand an exact key set, then Text, Number, Id and Image to check
 * each value. Offer ids must rise strictly in ordinal order, starting after an optional cursor,
 * and a next cursor must equal the last offer id of a full page of 50. Require is a separate
 * permission check on a snapshot.
 */
using System.Globalization;
using System.Text.Json;
namespace FuneralCRM.Application.CoreApi;
public sealed record CoreSupplierBuyerShop(string DisplayName, string Description, string Email, string Phone, string DeliveryTerms, string? ImageAssetId);
/// <summary>
/// Falls back to "unclassified" when the offer carried no categoryCode.
/// </summary>
public sealed record CoreSupplierBuyerOffer(string Name, string Description, string Currency, string Unit, long UnitPriceCents, int QuantityStepMilli, string Availability, string? CategoryCode, string? ImageAssetId) { public string DisplayCategoryCode => CategoryCode ?? "unclassified"; }
public sealed record CoreSupplierBuyerItem(string SupplierTenantId, string OfferId, int Version, int ShopVersion, CoreSupplierBuyerShop Shop, CoreSupplierBuyerOffer Offer);
public sealed record CoreSupplierBuyerPage(IReadOnlyList<CoreSupplierBuyerItem> Items, string? NextCursor);
public static class CoreSupplierBuyerParser
{
    public static readonly IReadOnlyList<string> Categories = Array.AsReadOnly(new[]{"unclassified","coffins","urns","wreaths","textiles","accessories","other"});
    private static CoreApiException Invalid() => new("invalid_supplier_catalog");
    /// <summary>
    /// Accepts only the hyphenated 36-character "D" form and returns Guid's lowercase rendering, so
    /// ids compare consistently under CompareOrdinal.
    /// </summary>
    public static string Id(string? value) { if(!Guid.TryParseExact(value,"D",out var id)) throw Invalid(); return id.ToString(); }
    /// <summary>
    /// Throws service_unavailable when there is no tenant, the context can't open or the service
    /// isn't readable; only after that does it check for canManageCatalog, failing with 403.
    /// </summary>
    public static void Require(CoreSnapshot snapshot) { if(snapshot.TenantId is null || !snapshot.Context.CanOpen || snapshot.Context.Organization?.Service.CanRead!=true) throw new CoreApiException("service_unavailable"); if(!snapshot.Context.Organization.Perms.Contains("canManageCatalog")) throw new CoreApiException("buyer_catalog_permission_denied",403); }
    /// <summary>
    /// Rejects non-objects, duplicate property names, any missing required key and any key found in
    /// neither list; EnumerateObject yields duplicates, so the Distinct count is what catches them.
    /// </summary>
    private static void Fields(JsonElement value,string[] required,string[]? optional=null) { if(value.ValueKind!=JsonValueKind.Object) throw Invalid(); var names=value.EnumerateObject().Select(p=>p.Name).ToArray(); if(names.Distinct().Count()!=names.Length || required.Any(k=>!names.Contains(k)) || names.Any(k=>!required.Contains(k)&&!(optional??[]).Contains(k))) throw Invalid(); }
    /// <summary>
    /// Strings must be non-blank and at most max characters, with no leading or trailing whitespace
    /// and no control or Unicode format characters.
    /// </summary>
    private static string Text(JsonElement value,string key,int max) { var element=value.GetProperty(key); if(element.ValueKind!=JsonValueKind.String) throw Invalid(); var text=element.GetString()!; if(string.IsNullOrWhiteSpace(text)||text.Length>max||text!=text.Trim()||text.Any(c=>char.IsControl(c)||char.GetUnicodeCategory(c)==UnicodeCategory.Format)) throw Invalid(); return text; }
    /// <summary>
    /// An absent or null imageAssetId yields null; a non-string value passes null to Id, which
    /// throws.
    /// </summary>
    private static string? Image(JsonElement value) { return value.TryGetProperty("imageAssetId",out var v) && v.ValueKind!=JsonValueKind.Null ? Id(v.ValueKind==JsonValueKind.String?v.GetString():null) : null; }
    /// <summary>
    /// Fractional values fail TryGetInt64, and anything outside min..max throws.
    /// </summary>
    private static long Number(JsonElement value,string key,long min,long max) { var element=value.GetProperty(key); if(element.ValueKind!=JsonValueKind.Number || !element.TryGetInt64(out var n) || n<min||n>max) throw Invalid(); return n; }
    public static CoreSupplierBuyerPage Parse(JsonElement root,string? after=null) {
        Fields(root,new[]{"items","nextCursor"}); var items=root.GetProperty("items"); if(items.ValueKind!=JsonValueKind.Array || items.GetArrayLength()>50) throw Invalid();
        // Starting prev at the cursor makes the first offer sort after it.
        var output=new List<CoreSupplierBuyerItem>(); string? prev=after==null?null:Id(after);
        foreach(var item in items.EnumerateArray()) {
            Fields(item,new[]{"supplierTenantId","offerId","version","shopVersion","shop","offer"}); string tenant=Id(Text(item,"supplierTenantId",36)), offer=Id(Text(item,"offerId",36));
            // Example: with prev "b…" and offer "a…" the compare is positive, so reordered or
            // repeated offers are rejected.
            if(prev!=null&&string.CompareOrdinal(prev,offer)>=0) throw Invalid(); prev=offer;
            var shopElement=item.GetProperty("shop"); Fields(shopElement,new[]{"displayName","description","email","phone","deliveryTerms"},new[]{"imageAssetId"});
            var shop=new CoreSupplierBuyerShop(Text(shopElement,"displayName",200),Text(shopElement,"description",4000),Text(shopElement,"email",254),Text(shopElement,"phone",32),Text(shopElement,"deliveryTerms",2000),Image(shopElement));
            var p=item.GetProperty("offer"); Fields(p,new[]{"name","description","currency","unit","unitPriceCents","quantityStepMilli","availability"},new[]{"categoryCode","imageAssetId"});
            // A categoryCode, when present, must be one of Categories; an absent one leaves the
            // category null.
            string currency=Text(p,"currency",3), unit=Text(p,"unit",7), avail=Text(p,"availability",16); int step=(int)Number(p,"quantityStepMilli",1,1_000_000_000); string? category=null; if(p.TryGetProperty("categoryCode",out var c)){category=Text(p,"categoryCode",16); if(!Categories.Contains(category)) throw Invalid();}
            // For pieces the step must be a multiple of 1000: 2000 passes, 1500 fails.
            if(currency!="BYN"||unit is not("piece" or "metre" or "service")||avail is not("available" or "on_request" or "unavailable")||(unit=="piece"&&step%1000!=0)) throw Invalid();
            var offerBody=new CoreSupplierBuyerOffer(Text(p,"name",200),Text(p,"description",4000),currency,unit,Number(p,"unitPriceCents",0,100_000_000_000),step,avail,category,Image(p));
            output.Add(new(tenant,offer,(int)Number(item,"version",1,int.MaxValue),(int)Number(item,"shopVersion",1,int.MaxValue),shop,offerBody));
        }
        // A cursor is allowed only on a full page of 50 and must equal the last offer id; a
        // shorter page must end with null.
        var cursorElement=root.GetProperty("nextCursor"); string? next=cursorElement.ValueKind==JsonValueKind.Null?null:cursorElement.ValueKind==JsonValueKind.String?Id(cursorElement.GetString()):throw Invalid(); if(next!=null && (output.Count!=50 || next!=output[^1].OfferId)) throw Invalid(); return new(output.AsReadOnly(),next);
    }
}
