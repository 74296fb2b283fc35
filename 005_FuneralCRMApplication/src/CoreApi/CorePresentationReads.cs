/*
 * Serves presentation reads of the catalog and orders. Each read checks the caller's
 * PresentationContext against the session snapshot, refreshes data through a new
 * CoreReadCoordinator bound to the matching snapshot store, and projects the Core snapshot into
 * read models. Contexts come from ContextAsync. The projections apply visibility rules: catalog
 * items under role-filtered categories are dropped, and order phone and money fields are blanked
 * unless the snapshot allows them.
 */
using System.Collections.Concurrent;
using FuneralCRM.Domain;
using FuneralCRM.Domain.Catalog;
using FuneralCRM.Domain.Orders;
using FuneralCRM.Application.Presentation;

namespace FuneralCRM.Application.CoreApi;

/// <summary>Injectable read/cache/projection path without umbrella UI coordinators.</summary>
public sealed class CorePresentationReads {
 /// <summary>
 /// Only injected collaborators are held, and a coordinator is built per read, so no read data
 /// stays on this object.
 /// </summary>
 CoreApiSession session; ICoreCatalogSource catalog; ICoreOrdersSource orders;
 ICoreSnapshotStore<CoreCatalogSnapshot> cs; ICoreSnapshotStore<CoreOrdersSnapshot> os;
 public CorePresentationReads(CoreApiSession session, ICoreCatalogSource catalog,
  ICoreOrdersSource orders, ICoreSnapshotStore<CoreCatalogSnapshot> catalogStore,
  ICoreSnapshotStore<CoreOrdersSnapshot> ordersStore){ this.session=session;this.catalog=catalog;
  this.orders=orders;cs=catalogStore;os=ordersStore; }
 public async Task<PresentationContext> ContextAsync(CancellationToken ct=default){
  return PresentationContext.FromCore(await session.SnapshotAsync(ct)); }
 public async Task<CatalogReadSnapshot> CatalogAsync(PresentationContext context,
  CancellationToken ct=default){
  // The context is validated three times: before the refresh, inside the reader against the
  // snapshot the coordinator supplies, and against a fresh snapshot afterward. A session change
  // during any await is therefore checked before projection.
  var snap=await session.SnapshotAsync(ct); context.Validate(snap);
  var data=await new CoreReadCoordinator<CoreCatalogSnapshot>(session,cs,"catalog",
   (s,k)=>{context.Validate(s);return catalog.ReadAsync(s,k);}).RefreshAsync(ct);
  context.Validate(await session.SnapshotAsync(ct));
  return ProjectCatalog(data,context); }
 public async Task<CoreCatalogSnapshot> CatalogDataAsync(PresentationContext context,
  CancellationToken ct=default){
  // This is the same validated refresh as CatalogAsync, but it returns the raw snapshot with no
  // role filtering.
  var snap=await session.SnapshotAsync(ct); context.Validate(snap);
  var data=await new CoreReadCoordinator<CoreCatalogSnapshot>(session,cs,"catalog",
   (s,k)=>{context.Validate(s);return catalog.ReadAsync(s,k);}).RefreshAsync(ct);
  context.Validate(await session.SnapshotAsync(ct));
  return data; }
 public async Task<OrdersReadSnapshot> OrdersAsync(PresentationContext context,
  CancellationToken ct=default){
  var snap=await session.SnapshotAsync(ct); context.Validate(snap);
  var data=await new CoreReadCoordinator<CoreOrdersSnapshot>(session,os,"orders",
   (s,k)=>{context.Validate(s);return orders.ReadAsync(s,k);}).RefreshAsync(ct);
  context.Validate(await session.SnapshotAsync(ct));
  return ProjectOrders(data); }
 /// <summary>
 /// Missing or unparseable text throws CoreApiException("invalid_date"), so one bad record fails
 /// the whole projection.
 /// </summary>
 static DateTimeOffset Date(CoreRecord record,string key)=>
  DateTimeOffset.TryParse(record.Text(key),out var v)?v:throw new CoreApiException("invalid_date");
 /// <summary>
 /// Only an absent value yields null, and present but unparseable text still throws through Date.
 /// </summary>
 static DateTimeOffset? OptionalDate(CoreRecord record,string key)=>record.Text(key)==null?null:Date(record,key);
 public static CatalogReadSnapshot ProjectCatalog(CoreCatalogSnapshot data,PresentationContext context){
  var categories=CatalogProjection.Categories(data.Categories.Select(c=>new CatalogCategory(c.Record.LocalId,c.Record.Name??"",c.Record.Text("coverUri"),
   (long)(c.Record.Number("sortOrder")??0),Date(c.Record,"updatedAt"),c.ItemType??"UNSPECIFIED",c.StockTracked)).ToArray(),context.Role);
  // allowed holds the local ids of categories that pass the role filter. map turns category server
  // ids into local ids, and a repeated server id makes ToDictionary throw.
  var allowed=categories.Select(c=>c.Id).ToHashSet();var map=data.Categories.ToDictionary(c=>c.Record.Id,c=>c.Record.LocalId,StringComparer.Ordinal);
  // Subcategories go through map before filtering, so one whose categoryId matches no category
  // throws even if its category would be dropped.
  var subs=data.Subcategories.Select(s=>new CatalogSubcategory(s.LocalId,map[s.Text("categoryId")],s.Name??"",s.Text("coverUri"),(long)(s.Number("sortOrder")??0),Date(s,"updatedAt"))).Where(s=>allowed.Contains(s.CategoryId)).ToArray();
  // A null BrowseVisibleIds disables browse hiding. nonStock takes only categories whose
  // StockTracked is explicitly false.
  var service=data.Categories.Where(c=>c.IsService).Select(c=>c.Record.LocalId).ToHashSet();var browse=data.BrowseVisibleIds?.ToHashSet(StringComparer.Ordinal);
  var nonStock=data.Categories.Where(c=>c.StockTracked==false).Select(c=>c.Record.LocalId).ToHashSet();
  // Quantity is kept only when InventoryTracked is true, and the restock flag comes from
  // restockBlocked or OutOfStock. The second-to-last argument is false only for products in
  // nonStock categories. The last argument is true when a browse list exists and lacks the
  // product's server Id.
  var products=data.Products.Where(p=>allowed.Contains(p.CategoryId)).Select(p=>new CatalogReadProduct(p.Record.LocalId,p.CategoryId,p.Record.Name??"",p.UnitPriceCents,p.Record.Text("coverUri"),p.SubcategoryIds,p.InventoryTracked==true?p.InventoryQuantity:null,service.Contains(p.CategoryId),p.Record.Flag("restockBlocked")||p.OutOfStock==true,p.Record.Cents("costPrice"),p.Record.Cents("salaryDriverAmount"),p.Record.Cents("salaryBrigadeAmount"),p.Record.Cents("salarySanitaryAmount"),p.Record.Cents("salaryWorkerAmount"),p.Record.Version,!nonStock.Contains(p.CategoryId),browse!=null&&!browse.Contains(p.Record.Id))).ToArray();
  var productIds=products.Select(p=>p.Id).ToHashSet();
  // Auto-add links survive only when both parent and child were projected, so links to
  // filtered-out products vanish.
  var auto=data.AutoAdd.Where(a=>productIds.Contains(a.ParentId)&&productIds.Contains(a.ChildId)).Select(a=>new CatalogReadAutoAdd(a.ParentId,a.ChildId,a.Quantity,a.Record.Version)).ToArray();
  return new(categories,subs,products,auto,data.FetchedAt);
 }
 /// <summary>
 /// An order without a creation time gets default(DateTimeOffset) plus a true flag marking that.
 /// </summary>
 public static OrdersReadSnapshot ProjectOrders(CoreOrdersSnapshot data)=>new(data.Orders.Select(o=>new OrderReadItem(o.Record.LocalId,o.Record.Text("clientName"),data.CanSeePhone?o.Record.Text("clientPhone"):null,o.Record.Text("address"),o.Record.Text("deceasedName"),data.CanSeeFinancials?o.TotalCents:null,data.CanSeeFinancials?o.PaidCents:null,o.Record.Text("status"),CoreOrderNumber.CreatedAt(o.Record)??default,OptionalDate(o.Record,"farewellAt"),o.Record.Text("responsibleName"),o.Record.Version,CoreOrderNumber.Decode(o.Record),o.Record.Text("clientId"),o.Record.Text("deceasedId"),o.Record.Text("cemetery"),CoreOrderNumber.CreatedAt(o.Record)==null,CoreOrderNumber.ParseInstant(o.Record.Text("burialAt")))).ToArray(),data.CanSeePhone,data.CanSeeFinancials,data.FetchedAt);
}
