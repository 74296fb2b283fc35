/*
 * Builds the stock screen's rows from catalog products, skipping non-stock categories. It also
 * supplies the screen's titles and empty-state texts and turns home-screen routes into its
 * starting filter.
 */
using FuneralCRM.Domain.Catalog;

namespace FuneralCRM.Domain.Stock;

public sealed record StockRow(
    long ProductId,
    string Name,
    string? CoverUrl,
    int Quantity,
    bool RestockBlocked);

public static class StockProjection
{
    public const string OutOfStockChip = "Нет в наличии";
    public static IReadOnlyList<StockRow> Rows(
        IEnumerable<CatalogProduct> products,
        bool shortageOnly,
        string? searchQuery,
        bool outOfStockOnly = false,
        IReadOnlySet<long>? clearedOutOfStock = null)
    {
        var query = (searchQuery ?? string.Empty).Trim();
        // A missing StockQuantity counts as 0. A product's restock block is dropped when its id is
        // in clearedOutOfStock. The shortage filter keeps only unblocked rows at zero or below,
        // and the out-of-stock filter keeps blocked or non-positive rows, so with both on only
        // unblocked non-positive rows remain. Search is a case-insensitive substring match on the
        // name, and rows with equal names sort by product id.
        return products
            .Where(product => !CatalogRules.IsNonStock(product.CategoryId))
            .Select(product => new StockRow(
                product.Id,
                product.Name,
                product.CoverUrl,
                product.StockQuantity ?? 0,
                product.RestockBlocked && (clearedOutOfStock is null
                                           || !clearedOutOfStock.Contains(product.Id))))
            .Where(row => !shortageOnly || (row.Quantity <= 0 && !row.RestockBlocked))
            .Where(row => !outOfStockOnly || row.RestockBlocked || row.Quantity <= 0)
            .Where(row => query.Length == 0
                          || row.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase))
            .OrderBy(row => row.Name, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(row => row.ProductId)
            .ToArray();
    }

    /// <summary>
    /// Critical means non-positive or blocked, the same rows the out-of-stock filter keeps.
    /// </summary>
    public static bool IsCritical(StockRow row) => row.Quantity <= 0 || row.RestockBlocked;

    public static string Title(bool shortageOnly)
        => shortageOnly ? "Не хватает на складе" : "Склад";
    /// <summary>
    /// The out-of-stock message wins when both flags are set.
    /// </summary>
    public static string EmptyMessage(bool shortageOnly, bool outOfStockOnly = false)
        => outOfStockOnly
            ? "Товаров «Нет в наличии» нет"
            : shortageOnly
                ? "Нулевых и отрицательных остатков нет"
                : "Ничего не найдено";
    /// <summary>
    /// Example: "Stock" gives (true, null), "Stock:42" gives (true, 42), "Stock:x" gives (true,
    /// null), and any other route gives null. Every matched route opens in shortage mode.
    /// </summary>
    public static (bool ShortageOnly, long? ProductId)? FromHomeRoute(string route)
    {
        if (route == "Stock")
            return (ShortageOnly: true, ProductId: null);
        if (!route.StartsWith("Stock:", StringComparison.Ordinal))
            return null;

        var shortageOnly = true;
        var raw = route["Stock:".Length..];
        var productId = long.TryParse(raw, out var parsed) ? (long?)parsed : null;
        return (shortageOnly, productId);
    }
}
