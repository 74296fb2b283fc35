/*
 * Builds a catalog snapshot for a session from the core API: categories, subcategories, products,
 * product-to-subcategory links, auto-add rules, inventory and an optional browse list. Server ids
 * are mapped to local ids, and records are checked as they are projected. An id that does not
 * resolve raises "unresolved_reference", and ReadAsync then repeats the whole read. Read authority
 * is checked before and after the reads. Some browse-view failures leave the browse list null
 * instead of failing the read.
 */
using System.Text.Json;
using FuneralCRM.Application.CoreApi;

namespace FuneralCRM.Infrastructure.CoreApi;

public sealed class CoreCatalogSource : ICoreCatalogSource
{
    private CoreApiClient api; private ICoreOpaqueIds ids;
    public CoreCatalogSource(CoreApiClient api,ICoreOpaqueIds ids){this.api=api;this.ids=ids;}
    public async Task<CoreCatalogSnapshot> ReadAsync(CoreSnapshot session,CancellationToken ct){
        // The read is repeated at most once; a second unresolved_reference reaches the caller.
        try{return await ReadOnceAsync(session,ct);}
        catch(CoreApiException error) when(error.Code=="unresolved_reference"){return await ReadOnceAsync(session,ct);}
    }
    /// <summary>
    /// Cancellation, 401/403 and the listed session, authority, scope and availability codes return
    /// false, so they propagate. Any other exception returns true, and the browse list becomes
    /// null.
    /// </summary>
    public static bool BrowseFallback(Exception error)=>error switch
    {OperationCanceledException=>false,CoreApiException{Status:401 or 403}=>false,
     CoreApiException{Code:"stale_session"or"authority_changed"or"scope_mismatch"or"service_unavailable"}=>false,_=>true};
    private async Task<CoreCatalogSnapshot> ReadOnceAsync(CoreSnapshot session,CancellationToken ct){
        await api.ValidateReadAuthorityAsync(session,ct);
        var reader=new CoreRecordsReader(api,ids);
        // A session without a tenant fails here with service_unavailable, before any catalog
        // endpoint is read.
        var proof=new CoreDataScope(session.Credentials.User.Id,session.TenantId??throw new CoreApiException("service_unavailable"));
        var categories=await reader.RecordsAsync(session,"catalog/categories","categories",ct);
        var subcategories=await reader.RecordsAsync(session,"catalog/subcategories","subcategories",ct);
        var products=await reader.RecordsAsync(session,"products","products",ct);
        var links=await reader.RecordsAsync(session,"catalog/product_subcats","product_subcats",ct);
        var automatic=await reader.RecordsAsync(session,"catalog/product_auto_add","product_auto_add",ct);
        // Inventory is paged with productId as the row key. It is kept in inventory because pages
        // is reused for the browse view below.
        var pages=await reader.PagesAsync(session,"inventory","inventory","productId",ct);
        var inventory=pages;IReadOnlyList<string>? browse;
        try
        {pages=await reader.PagesAsync(session,"products","records","id",ct,new Dictionary<string,string>{["view"]="browse"});
            // browse keeps product ids in the order the browse view returns them.
            browse=pages.Select(r=>CoreRecordsReader.RequiredId(r,"id")).ToArray();}
        catch(Exception error)when(BrowseFallback(error)){browse=null;}
        // Maps server id to local id; ToDictionary throws if a server id appears twice.
        var categoryMap=categories.ToDictionary(x=>x.Id,x=>x.LocalId,StringComparer.Ordinal);
        var subcategoryMap=subcategories.ToDictionary(x=>x.Id,x=>x.LocalId,StringComparer.Ordinal);
        var productMap=products.ToDictionary(x=>x.Id,x=>x.LocalId,StringComparer.Ordinal);
        // The result is discarded, so the loop only makes a subcategory with an unknown parent
        // category throw unresolved_reference.
        foreach(var category in subcategories)ResolveLocal(categoryMap,CoreRecordsReader.RequiredId(category.Data,"categoryId"));
        var memberships=new Dictionary<string,List<long>>(StringComparer.Ordinal);
        foreach(var link in links)
        {var product=CoreRecordsReader.RequiredId(link.Data,"productId");
         // A link to an unknown product is skipped, but a known product linked to an unknown
         // subcategory throws.
         if(productMap.ContainsKey(product))
         {var sub=ResolveLocal(subcategoryMap,CoreRecordsReader.RequiredId(link.Data,"subcategoryId"));
          if(!memberships.TryGetValue(product,out var bag))memberships[product]=bag=new List<long>();
          bag.Add(sub);}}
        // A second inventory row for the same productId makes ToDictionary throw.
        var stock=inventory.ToDictionary(x=>CoreRecordsReader.RequiredId(x,"productId"),StringComparer.Ordinal);
        var projectedProducts=products.Select(p=>{
            // unitPrice is required; a missing value fails the whole read with invalid_money.
            var price=p.Cents("unitPrice")??throw new CoreApiException("invalid_money");
            // Cents is called on each of these fields and the results are discarded, so only
            // whatever checks Cents makes apply.
            foreach(var name in new[]{"costPrice","salaryDriverAmount","salaryBrigadeAmount","salarySanitaryAmount","salaryWorkerAmount"})p.Cents(name);
             // These stay null for a product with no inventory row.
             bool? tracked=null;decimal?quantity=null;int? inventoryVersion=null;bool? outOfStock=null;
             if(stock.TryGetValue(p.Id,out var balance))
             {if(!balance.TryGetProperty("tracked",out var flag)||flag.ValueKind is not(JsonValueKind.True or JsonValueKind.False)
                ||!balance.TryGetProperty("quantity",out var quantityValue)||quantityValue.ValueKind!=JsonValueKind.Number
                ||!quantityValue.TryGetDecimal(out var amount)||amount<0)
              throw new CoreApiException("invalid_inventory");
              tracked=flag.GetBoolean();quantity=CoreQuantity.Normalize(amount,true,1_000_000_000m);inventoryVersion=CoreRecordsReader.Version(balance);
              // Only JSON true or false set outOfStock; any other kind leaves it null.
              if(balance.TryGetProperty("outOfStock",out var stopped))outOfStock=stopped.ValueKind==JsonValueKind.True?true:stopped.ValueKind==JsonValueKind.False?false:null;}
            // Repeated links collapse through Distinct, so two links to subcategory 7 give [7]; a
            // product with no links gets an empty array.
            return new CoreCatalogProduct(p,ResolveLocal(categoryMap,CoreRecordsReader.RequiredId(p.Data,"categoryId")),
                memberships.GetValueOrDefault(p.Id)?.Distinct().ToArray()??Array.Empty<long>(),
                tracked,quantity,inventoryVersion,outOfStock);
        }).ToArray();
        // Rules whose parent or child product was not loaded are dropped. A kept rule without qty
        // throws invalid_quantity.
        var auto=automatic.Where(a=>productMap.ContainsKey(CoreRecordsReader.RequiredId(a.Data,"parentProductId"))
            &&productMap.ContainsKey(CoreRecordsReader.RequiredId(a.Data,"childProductId")))
            .Select(a=>new CoreAutoAdd(a,ResolveLocal(productMap,CoreRecordsReader.RequiredId(a.Data,"parentProductId")),
                ResolveLocal(productMap,CoreRecordsReader.RequiredId(a.Data,"childProductId")),
                CoreQuantity.Normalize((a.Number("qty")??throw new CoreApiException("invalid_quantity")),false,1_000_000m))).ToArray();
        var catalogCategories=categories.Select(c=>{var type=c.Text("itemType");
            // Only a missing itemType, PRODUCT or SERVICE is accepted; any other value fails the
            // read.
            if(type is null or "PRODUCT" or "SERVICE")return new CoreCategory(c,type);
            throw new CoreApiException("invalid_item_type");}).ToArray();
        // Authority is checked again after all reads, so a change during the reads is caught
        // before the snapshot is returned.
        await api.ValidateReadAuthorityAsync(session,ct);
        return new CoreCatalogSnapshot(catalogCategories,subcategories,projectedProducts,auto,DateTimeOffset.UtcNow,browse);
    }
    /// <summary>
    /// The exception thrown here is what triggers the single reread in ReadAsync.
    /// </summary>
    internal static long ResolveLocal(IReadOnlyDictionary<string,long>map,string id)=>map.TryGetValue(id,out var local)?local:throw new CoreApiException("unresolved_reference");
}
