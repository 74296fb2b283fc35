/*
 * Builds a home dashboard snapshot by reading the tasks, products and stock collections through
 * the Firestore REST API with the session's ID token. DownloadAsync fetches each collection in
 * turn through DownloadCollectionAsync, which follows page tokens to the last page. It drops
 * deleted documents and skips any document that lacks a required number, because the To* mappers
 * return null for it. It leaves out products in the services category and pairs each remaining
 * product with its newest stock record. The snapshot is stamped with the injected TimeProvider, or
 * with the system clock if none is given.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text.Json;
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Home;
using FuneralCRM.Domain.Home;
using FuneralCRM.Infrastructure.Authentication;
using FuneralCRM.Infrastructure.Firestore;

namespace FuneralCRM.Infrastructure.Home;

public sealed class FirestoreHomeDashboardSource(
    HttpClient httpClient,
    FirestoreProfileOptions options,
    TimeProvider? timeProvider = null) : IHomeDashboardRemoteSource
{
    /// <summary>
    /// Products whose categoryId equals this value are left out of the stock list.
    /// </summary>
    private const long ServicesCategoryId = 1760881949284L;

    private readonly HttpClient _httpClient = httpClient;
    private readonly FirestoreProfileOptions _options = options;
    private readonly TimeProvider _timeProvider = timeProvider ?? TimeProvider.System;

    public async Task<HomeDashboardSnapshot> DownloadAsync(AuthSession session, CancellationToken cancellationToken)
    {
        // The three downloads run one after another; if any of them throws, no snapshot is
        // returned.
        var tasks = await DownloadCollectionAsync("tasks", session.IdToken, cancellationToken).ConfigureAwait(false);
        var products = await DownloadCollectionAsync("products", session.IdToken, cancellationToken).ConfigureAwait(false);
        var stock = await DownloadCollectionAsync("stock", session.IdToken, cancellationToken).ConfigureAwait(false);

        var homeTasks = tasks
            .Where(document => !document.IsDeleted)
            .Select(ToTask)
            .OfType<HomeTask>()
            .ToArray();
        // ToDictionary throws on duplicate keys, so two live products that resolve to the same id
        // fail the whole download.
        var productsById = products
            .Where(document => !document.IsDeleted)
            .Select(ToProduct)
            .OfType<ProductDocument>()
            .Where(product => product.CategoryId != ServicesCategoryId)
            .ToDictionary(product => product.Id);
        // When several stock records share a product id, the one with the latest UpdatedAt wins;
        // records without updatedAt sort as MinValue and lose to any dated record.
        var stockByProduct = stock
            .Where(document => !document.IsDeleted)
            .Select(ToStock)
            .OfType<StockDocument>()
            .GroupBy(item => item.ProductId)
            .ToDictionary(group => group.Key, group => group.OrderByDescending(item => item.UpdatedAt).First());
        // Stock items are driven by products, not by stock. A product with no stock record shows
        // quantity 0 and restock not blocked, and stock for unknown or service products is
        // ignored.
        var stockItems = productsById.Values.Select(product =>
        {
            stockByProduct.TryGetValue(product.Id, out var item);
            return new HomeStockItem(product.Id, product.Name, product.CoverUrl, item?.Quantity ?? 0, item?.RestockBlocked ?? false);
        }).ToArray();
        return new HomeDashboardSnapshot(homeTasks, stockItems, _timeProvider.GetUtcNow());
    }

    private async Task<IReadOnlyList<FirestoreDocument>> DownloadCollectionAsync(
        string collection,
        string idToken,
        CancellationToken cancellationToken)
    {
        var result = new List<FirestoreDocument>();
        string? pageToken = null;
        do
        {
            // Each page asks for up to 1000 documents; the previous response's page token is
            // URL-escaped and appended.
            var url = _options.Paths.CollectionUrl(collection) + "?pageSize=1000";
            if (!string.IsNullOrWhiteSpace(pageToken))
            {
                url += "&pageToken=" + Uri.EscapeDataString(pageToken);
            }

            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idToken);
            using var response = await _httpClient
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
            // A non-success status throws HttpRequestException, and any pages already collected
            // are discarded.
            response.EnsureSuccessStatusCode();
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
            if (document.RootElement.TryGetProperty("documents", out var documents))
            {
                foreach (var item in documents.EnumerateArray())
                {
                    if (item.TryGetProperty("fields", out var fields))
                    {
                        // Documents without a fields object are skipped. Clone lets the element
                        // outlive the JsonDocument, which is disposed at the end of each
                        // iteration.
                        result.Add(new FirestoreDocument(DocumentId(item), fields.Clone()));
                    }
                }
            }
            // A missing or blank nextPageToken ends the loop.
            pageToken = document.RootElement.TryGetProperty("nextPageToken", out var next) ? next.GetString() : null;
        } while (!string.IsNullOrWhiteSpace(pageToken));
        return result;
    }

    private static HomeTask? ToTask(FirestoreDocument document)
    {
        // The id field wins; otherwise the document id is parsed, so the name ".../tasks/42" gives
        // 42. A task without an orderId is dropped.
        var id = document.Long("id") ?? ParseLong(document.Id);
        var orderId = document.Long("orderId");
        if (!id.HasValue || !orderId.HasValue)
        {
            return null;
        }

        var type = document.String("type") ?? string.Empty;
        var notes = document.String("notes") ?? document.String("note");
        var title = document.String("title");
        // The title falls back to notes, then to type. For example, a blank title with notes "Call
        // family" and type "call" gives the title "Call family".
        if (string.IsNullOrWhiteSpace(title))
        {
            title = !string.IsNullOrWhiteSpace(notes) ? notes : type;
        }

        return new HomeTask(
            id.Value,
            orderId.Value,
            type,
            title ?? string.Empty,
            document.String("status") ?? string.Empty,
            document.String("assignee"),
            document.Timestamp("dueAt"),
            notes);
    }

    private static ProductDocument? ToProduct(FirestoreDocument document)
    {
        var id = document.Long("id") ?? ParseLong(document.Id);
        var categoryId = document.Long("categoryId");
        if (!id.HasValue || !categoryId.HasValue)
        {
            return null;
        }

        return new ProductDocument(
            id.Value,
            categoryId.Value,
            document.String("name") ?? string.Empty,
            document.String("coverUrl"));
    }

    private static StockDocument? ToStock(FirestoreDocument document)
    {
        var productId = document.Long("productId") ?? ParseLong(document.Id);
        if (!productId.HasValue)
        {
            return null;
        }

        return new StockDocument(
            productId.Value,
            checked((int)(document.Long("quantity") ?? 0)),
            document.Boolean("restockBlocked") ?? false,
            document.Timestamp("updatedAt") ?? DateTimeOffset.MinValue);
    }

    private static string DocumentId(JsonElement document)
    {
        var name = document.TryGetProperty("name", out var value) ? value.GetString() : null;
        if (!string.IsNullOrWhiteSpace(name))
        {
            // Takes the segment after the last slash; a name with no slash is returned whole.
            return name[(name.LastIndexOf('/') + 1)..];
        }

        return string.Empty;
    }

    /// <summary>
    /// Parses only invariant-culture integers; an empty or non-numeric id gives null.
    /// </summary>
    private static long? ParseLong(string value) =>
        long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) ? result : null;

    private sealed record ProductDocument(long Id, long CategoryId, string Name, string? CoverUrl);
    private sealed record StockDocument(long ProductId, int Quantity, bool RestockBlocked, DateTimeOffset UpdatedAt);
}
