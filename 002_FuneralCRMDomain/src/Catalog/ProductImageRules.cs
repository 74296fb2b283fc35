/*
 * Orders product images and builds the URL list for a product card, with the cover first.
 */
namespace FuneralCRM.Domain.Catalog;

public sealed record ProductImage(string Id, string Url, long SortOrder);

public static class ProductImageRules
{
    /// <summary>
    /// Images without a URL are skipped, and equal sort orders fall back to ordinal Id order.
    /// </summary>
    public static IReadOnlyList<ProductImage> Ordered(IEnumerable<ProductImage> images)
        => images
            .Where(image => !string.IsNullOrWhiteSpace(image.Url))
            .OrderBy(image => image.SortOrder)
            .ThenBy(image => image.Id, StringComparer.Ordinal)
            .ToArray();

    public static IReadOnlyList<string> ForCard(string? coverUrl, IEnumerable<ProductImage> images)
    {
        var urls = new List<string>();
        if (!string.IsNullOrWhiteSpace(coverUrl))
            urls.Add(coverUrl.Trim());
        foreach (var image in Ordered(images))
        {
            var url = image.Url.Trim();
            // URLs are compared trimmed and case-insensitively, so an image repeating the cover
            // URL is listed once.
            if (!urls.Contains(url, StringComparer.OrdinalIgnoreCase))
                urls.Add(url);
        }
        return urls;
    }
}
