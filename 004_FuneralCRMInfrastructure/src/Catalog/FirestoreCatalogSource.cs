/*
 * Downloads the catalog from Firestore's REST API and turns the raw documents into one
 * CatalogSnapshot. DownloadAsync lists six collections one after another, each fully paged by
 * ListAsync and sent with the session's ID token. It then drops documents flagged IsDeleted and
 * maps the rest through the To* converters, which return null and so skip documents lacking
 * required ids. Link and stock documents are grouped by product id first, so ToProduct can attach
 * subcategory ids and one stock row. The snapshot also records the role's catalog-edit and cart
 * permissions and the download time.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text.Json;
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Catalog;
using FuneralCRM.Domain.Catalog;
using FuneralCRM.Domain.Security;
using FuneralCRM.Infrastructure.Authentication;
using FuneralCRM.Infrastructure.Firestore;

namespace FuneralCRM.Infrastructure.Catalog;

/// <summary>
/// Every page request goes through the injected HttpClient; the optional TimeProvider sets the
/// snapshot timestamp and defaults to the system clock.
/// </summary>
public sealed class FirestoreCatalogSource(
    HttpClient httpClient,
    FirestoreProfileOptions options,
    TimeProvider? timeProvider = null) : ICatalogRemoteSource
{
    private readonly TimeProvider _timeProvider = timeProvider ?? TimeProvider.System;

    public async Task<CatalogSnapshot> DownloadAsync(AuthSession session, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        // Collections are fetched in sequence, and a failed page throws out of ListAsync, so the
        // whole download fails and no partial snapshot is built.
        var categoryDocuments = await ListAsync("categories", session.IdToken, cancellationToken).ConfigureAwait(false);
        var subcategoryDocuments = await ListAsync("subcategories", session.IdToken, cancellationToken).ConfigureAwait(false);
        var productDocuments = await ListAsync("products", session.IdToken, cancellationToken).ConfigureAwait(false);
        var linkDocuments = await ListAsync("product_subcats", session.IdToken, cancellationToken).ConfigureAwait(false);
        var stockDocuments = await ListAsync("stock", session.IdToken, cancellationToken).ConfigureAwait(false);
        var autoAddDocuments = await ListAsync("product_auto_add", session.IdToken, cancellationToken).ConfigureAwait(false);
        var categories = categoryDocuments.Where(document => !document.IsDeleted).Select(ToCategory)
            .OfType<CatalogCategory>().ToArray();
        var subcategories = subcategoryDocuments.Where(document => !document.IsDeleted).Select(ToSubcategory)
            .OfType<CatalogSubcategory>().ToArray();
        // Maps each product id to its distinct subcategory ids, so two link documents both pairing
        // product 5 with subcategory 9 give [9].
        var links = linkDocuments.Where(document => !document.IsDeleted).Select(ToLink)
            .OfType<LinkDocument>().GroupBy(link => link.ProductId)
            .ToDictionary(group => group.Key, group => (IReadOnlyList<long>)group.Select(link => link.SubcategoryId).Distinct().ToArray());
        // When several stock documents share a product id, the one with the latest updatedAt wins;
        // undated rows count as MinValue and lose to any dated row.
        var stock = stockDocuments.Where(document => !document.IsDeleted).Select(ToStock)
            .OfType<StockDocument>().GroupBy(item => item.ProductId)
            .ToDictionary(group => group.Key, group => group.OrderByDescending(item => item.UpdatedAt).First());
        // Must run after links and stock are built, since ToProduct reads both dictionaries.
        var products = productDocuments.Where(document => !document.IsDeleted)
            .Select(document => ToProduct(document, links, stock)).OfType<CatalogProduct>().ToArray();
        var autoAdd = autoAddDocuments.Where(document => !document.IsDeleted).Select(ToAutoAdd)
            .OfType<CatalogAutoAddLink>().OrderBy(link => link.ChildProductId).ToArray();
        return new CatalogSnapshot(categories, subcategories, products, autoAdd,
            AccessPolicy.Allows(session.Role, Permission.EditCatalog),
            AccessPolicy.Allows(session.Role, Permission.UseCart), _timeProvider.GetUtcNow());
    }

    private static CatalogCategory? ToCategory(FirestoreDocument document)
    {
        // Takes the "id" field, or else the last segment of the document name read as an integer,
        // so ".../categories/42" gives 42; with neither, the category is skipped.
        var id = document.Long("id") ?? ParseLong(document.Id);
        return id is null ? null : new CatalogCategory(
            id.Value,
            document.String("name") ?? string.Empty,
            document.String("coverUrl") ?? document.String("coverUri"),
            document.Long("sortOrder") ?? 0,
            document.Timestamp("updatedAt") ?? DateTimeOffset.MinValue);
    }

    private static CatalogSubcategory? ToSubcategory(FirestoreDocument document)
    {
        var id = document.Long("id") ?? ParseLong(document.Id);
        var categoryId = document.Long("categoryId");
        var name = document.String("name");
        // Unlike a category, a subcategory needs a parent id and a non-blank name or it is
        // dropped.
        if (id is null || categoryId is null || string.IsNullOrWhiteSpace(name))
            return null;
        return new CatalogSubcategory(
            id.Value,
            categoryId.Value,
            name,
            document.String("coverUrl") ?? document.String("coverUri"),
            document.Long("sortOrder") ?? 0,
            document.Timestamp("updatedAt") ?? DateTimeOffset.MinValue);
    }

    private static CatalogProduct? ToProduct(
        FirestoreDocument document,
        IReadOnlyDictionary<long, IReadOnlyList<long>> links,
        IReadOnlyDictionary<long, StockDocument> stock)
    {
        var id = document.Long("id") ?? ParseLong(document.Id);
        var categoryId = document.Long("categoryId");
        if (id is null || categoryId is null) return null;
        // A product with no stock row gets a null quantity and restock not blocked.
        var hasStock = stock.TryGetValue(id.Value, out var stockItem);
        return new CatalogProduct(
            id.Value,
            categoryId.Value,
            document.String("name") ?? string.Empty,
            document.Long("unitPrice") ?? 0,
            document.String("unit"),
            document.String("description"),
            document.String("coverUrl"),
            document.Timestamp("updatedAt") ?? document.Timestamp("createdAt") ?? DateTimeOffset.MinValue,
            links.TryGetValue(id.Value, out var subcategoryIds) ? subcategoryIds : Array.Empty<long>(),
            hasStock ? stockItem!.Quantity : null,
            hasStock && stockItem!.RestockBlocked,
            document.Long("costPrice") ?? 0,
            document.Long("salaryDriverAmount") ?? 0,
            document.Long("salaryBrigadeAmount") ?? 0,
            document.Long("salarySanitaryAmount") ?? 0,
            document.Long("salaryWorkerAmount") ?? 0,
            document.Boolean("excludeFromSalaryPercent") ?? false,
            document.Boolean("autoTaskEnabled") ?? false,
            document.String("autoTaskText"),
            document.Long("autoTaskReminderMinutes") is { } minutes ? (int)minutes : null,
            document.Timestamp("createdAt"));
    }

    private static CatalogAutoAddLink? ToAutoAdd(FirestoreDocument document)
    {
        // The host id may be stored as hostProductId or productId, and a missing qty or quantity
        // defaults to 1.
        var host = document.Long("hostProductId") ?? document.Long("productId");
        var child = document.Long("childProductId");
        if (host is null || child is null) return null;
        return new CatalogAutoAddLink(host.Value, child.Value,
            document.Long("qty") ?? document.Long("quantity") ?? 1);
    }

    private static LinkDocument? ToLink(FirestoreDocument document)
    {
        var productId = document.Long("productId");
        var subcategoryId = document.Long("subcategoryId");
        // Unlike the other converters, no fallback to the document id: both fields are required.
        return productId is not null && subcategoryId is not null ? new LinkDocument(productId.Value, subcategoryId.Value) : null;
    }

    private static StockDocument? ToStock(FirestoreDocument document)
    {
        var productId = document.Long("productId") ?? ParseLong(document.Id);
        return productId is null ? null : new StockDocument(
            productId.Value,
            checked((int)(document.Long("quantity") ?? 0)),
            document.Boolean("restockBlocked") ?? false,
            document.Timestamp("updatedAt") ?? DateTimeOffset.MinValue);
    }

    private async Task<IReadOnlyList<FirestoreDocument>> ListAsync(
        string collection, string token, CancellationToken cancellationToken)
    {
        var result = new List<FirestoreDocument>();
        string? pageToken = null;
        do
        {
            // Requests up to 1000 documents per page; the continuation token is URL-escaped before
            // it is appended.
            var url = options.Paths.CollectionUrl(collection) + "?pageSize=1000" +
                      (pageToken is null ? "" : "&pageToken=" + Uri.EscapeDataString(pageToken));
            using var request = Request(url, token);
            using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            using var document = JsonDocument.Parse(await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false));
            // A missing "documents" property gives an empty page, and entries without "fields" are
            // skipped.
            if (document.RootElement.TryGetProperty("documents", out var documents))
                foreach (var item in documents.EnumerateArray())
                    if (item.TryGetProperty("fields", out var fields))
                        result.Add(new FirestoreDocument(Id(item), fields.Clone()));
            // Paging stops once the response has no nextPageToken or a blank one.
            pageToken = document.RootElement.TryGetProperty("nextPageToken", out var next) ? next.GetString() : null;
        } while (!string.IsNullOrWhiteSpace(pageToken));
        return result;
    }

    private static HttpRequestMessage Request(string url, string token)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return request;
    }

    private static string Id(JsonElement document)
    {
        // Returns the last path segment of the resource name, or an empty string when there is no
        // name, which ParseLong then rejects.
        if (!document.TryGetProperty("name", out var name)) return string.Empty;
        return (name.GetString() ?? string.Empty).Split('/').Last();
    }

    /// <summary>
    /// NumberStyles.Integer accepts a leading sign and surrounding whitespace; values outside long
    /// range give null.
    /// </summary>
    private static long? ParseLong(string value) =>
        long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : null;

    /// <summary>
    /// Intermediate rows used only while grouping links and stock by product id.
    /// </summary>
    private sealed record LinkDocument(long ProductId, long SubcategoryId);

    private sealed record StockDocument(
        long ProductId,
        int Quantity,
        bool RestockBlocked,
        DateTimeOffset UpdatedAt);
}
