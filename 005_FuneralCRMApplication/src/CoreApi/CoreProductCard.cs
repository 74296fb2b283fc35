/*
 * Builds product card and detail values for catalog screens from catalog snapshots: out-of-stock
 * state, size chips, price text, photo lists, tile covers and clamped index stepping. Size chips
 * are returned in a read-only wrapper that holds its own array copy.
 */
namespace FuneralCRM.Application.CoreApi;

/// <summary>Pure card/detail projections for server catalog screens; no UI or network dependency.</summary>
public sealed record CoreProductSizeChip(string? OptionServerId, string Label, long ExtraPriceCents);

public static class CoreProductCard {
 public const string OutOfStockWarning="Товар временно недоступен и скрыт из каталога.";
 public const string OutOfStockButton="Нет в наличии";
 public const string NoSize="Без размера";
 public const uint SizeChipBackgroundArgb=0xFFE3F2FDU;public const uint SizeChipBorderArgb=0xFF1E88E5U;
 /// <summary>
 /// quantity is ignored, so only a flagged product in a stock-tracked category counts;
 /// nonStock=false, flagged=true gives true.
 /// </summary>
 public static bool IsOutOfStock(bool nonStock,bool flagged,decimal? quantity)=>!nonStock&&flagged;
 public static bool IsOutOfStock(FuneralCRM.Domain.Catalog.CatalogReadProduct product)=>
  IsOutOfStock(product.IsNonStock,product.RestockBlocked,product.StockQuantity);
 public static IReadOnlyList<CoreProductSizeChip> SizeChips(CoreProductDetails details){
  var options=details.SizeGroups.SelectMany(g=>g.Options).ToArray();
  if(options.Length==0)return Array.Empty<CoreProductSizeChip>();
  // When any option exists, a no-size chip with null id and zero extra comes first. Labels add "
  // +price" only for extras above zero, and null or negative extras become 0.
  var chips=new List<CoreProductSizeChip>{new(null,NoSize,0)};
  chips.AddRange(options.Select(o=>new CoreProductSizeChip(o.Record.ServerId,o.Name+((o.ExtraPriceCents is>0 and var p)?" +"+FuneralCRM.Domain.Money.Format(p):""),Math.Max(0,o.ExtraPriceCents??0))));
  return new ReadOnlyChips(chips);
 }
 /// <summary>
 /// Checked addition throws on overflow. For example, 150000 plus a 20000 chip formats 170000, and
 /// a non-blank unit is appended trimmed after " / ".
 /// </summary>
 public static string Price(CoreProductDetails details,CoreProductSizeChip? selected)=>
  FuneralCRM.Domain.Money.Format(checked(details.Product.UnitPriceCents+(selected?.ExtraPriceCents??0)))+(string.IsNullOrWhiteSpace(details.Product.Unit)?"":" / "+details.Product.Unit.Trim());
 public static IReadOnlyList<string> Photos(CoreProductDetails details){
  var paths=new List<string>();
  if(!string.IsNullOrWhiteSpace(details.Product.CoverPath))paths.Add(details.Product.CoverPath.Trim());
  // The cover comes first, then image paths in order, all trimmed; blank paths and ordinal
  // duplicates are skipped.
  foreach(var image in details.Images)if(!string.IsNullOrWhiteSpace(image.ContentPath)&&!paths.Contains(image.ContentPath.Trim(),StringComparer.Ordinal))paths.Add(image.ContentPath.Trim());
  return paths;
 }
 public static string? TileCover(CoreCatalogDetailsSnapshot? details,long productId){
  var item=details?.Products.FirstOrDefault(p=>p.Record.LocalId==productId);
  if(item==null)return null;
  if(!string.IsNullOrWhiteSpace(item.CoverPath))return item.CoverPath;
  // A blank cover falls back to the first image by SortOrder (null counts as 0), then ServerId; no
  // image gives null.
  return details!.Images.Where(i=>i.ProductId==productId).OrderBy(i=>i.SortOrder??0).ThenBy(i=>i.Record.ServerId,StringComparer.Ordinal).Select(i=>i.ContentPath).FirstOrDefault();
 }
 /// <summary>
 /// The result is clamped without wrapping: index 0 with delta -1 gives 0, and an empty list gives
 /// 0.
 /// </summary>
 public static int Step(int index,int count,int delta)=>count<=0?0:Math.Clamp(index+delta,0,count-1);
}
file sealed class ReadOnlyChips:IReadOnlyList<CoreProductSizeChip>{
 readonly CoreProductSizeChip[] items;public ReadOnlyChips(IEnumerable<CoreProductSizeChip> source)=>items=source.ToArray();
 public CoreProductSizeChip this[int index]=>items[index];public int Count=>items.Length;public IEnumerator<CoreProductSizeChip> GetEnumerator()=>((IEnumerable<CoreProductSizeChip>)items).GetEnumerator();System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()=>items.GetEnumerator();
}
