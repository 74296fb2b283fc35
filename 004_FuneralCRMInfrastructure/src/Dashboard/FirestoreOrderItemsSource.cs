/*
 * Fetches sold line items for a set of order ids by sending structured IN queries to Firestore's
 * runQuery endpoint and mapping each returned document to a SoldItem. DownloadAsync removes
 * duplicate ids, splits them into batches and runs a few batch queries at a time through
 * QueryAsync. ToItem and the small field readers then turn Firestore's typed-value JSON into plain
 * values, skipping rows that lack an id or order id or are marked deleted. Results from all
 * batches are concatenated in batch order.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Dashboard;
using FuneralCRM.Domain.Dashboard;
using FuneralCRM.Infrastructure.Authentication;
namespace FuneralCRM.Infrastructure.Dashboard;

/// <summary>Order line items, queried by order id in batches.</summary>
public sealed class FirestoreOrderItemsSource : IOrderItemsRemoteSource
{
    private HttpClient _httpClient;
    private FirestoreProfileOptions _options;
    /// <summary>
    /// Number of order ids sent in one IN filter; each batch becomes one HTTP request.
    /// </summary>
    private const int BatchSize = 30;
    /// <summary>
    /// Number of batch requests in flight at once; a new round of batches starts only after the
    /// previous round has finished.
    /// </summary>
    private const int Parallelism = 4;
#pragma warning disable CA1062
    public FirestoreOrderItemsSource(HttpClient httpClient, FirestoreProfileOptions options)
    {
        _httpClient = httpClient;
        _options = options;
    }

    public async Task<IReadOnlyList<SoldItem>> DownloadAsync(AuthSession session, IReadOnlyList<long> orderIds, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(orderIds);
        // An empty id list returns an empty result without sending any HTTP request.
        if (orderIds.Count == 0)
        {
            return [];
        }

        // Worked example: 130 distinct ids give batches of 30, 30, 30, 30 and 10. The loop then
        // runs two rounds, the first with four concurrent requests and the second with one.
        long[][] batches = orderIds.Distinct().Chunk(BatchSize).ToArray();
        List<SoldItem> result = [];
        for (int offset = 0; offset < batches.Length; offset += Parallelism)
        {
            // If any query in a round throws, the await rethrows and the items already collected
            // are not returned.
            IReadOnlyList<IReadOnlyList<SoldItem>> chunk = await Task.WhenAll(batches.Skip(offset).Take(Parallelism).Select(batch => QueryAsync(batch, session.IdToken, cancellationToken))).ConfigureAwait(false);
            foreach (IReadOnlyList<SoldItem> part in chunk)
            {
                result.AddRange(part);
            }
        }
        return result;
    }

    /// <summary>
    /// Order ids are sent as integers, so only items whose orderId is stored as an integer value
    /// match the IN filter.
    /// </summary>
    private async Task<IReadOnlyList<SoldItem>> QueryAsync(long[] orderIds, string token, CancellationToken cancellationToken)
    {
        // Each id is sent as an integerValue string, because the Firestore REST encoding carries
        // 64-bit integers as strings.
        var query = new
        {
            structuredQuery = new
            {
                from = new[] { new { collectionId = "order_items" } },
                where = new { fieldFilter = new { field = new { fieldPath = "orderId" }, op = "IN", value = new { arrayValue = new { values = orderIds.Select(id => new { integerValue = id.ToString(CultureInfo.InvariantCulture) }).ToArray() } } } }
            }
        };
        using HttpRequestMessage request = new(HttpMethod.Post, _options.Paths.RunQueryUrl("order_items"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Content = JsonContent.Create(query);
        using HttpResponseMessage response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // A non-success status throws HttpRequestException before the body is parsed.
        response.EnsureSuccessStatusCode();
        using JsonDocument document = JsonDocument.Parse(await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false));
        List<SoldItem> items = [];
        foreach (JsonElement row in document.RootElement.EnumerateArray())
        {
            // runQuery returns an array of rows, and rows without a document property are skipped.
            // A document is also dropped when ToItem rejects it.
            if (row.TryGetProperty("document", out JsonElement doc) && ToItem(doc) is { } item)
            {
                items.Add(item);
            }
        }
        return items;
    }

    private static SoldItem? ToItem(JsonElement document)
    {
        if (!document.TryGetProperty("fields", out JsonElement fields))
        {
            return null;
        }
        // The id comes from the id field first and falls back to the numeric last segment of the
        // document name. A missing orderId rejects the row, while the remaining fields default to
        // 0 or an empty string.
        long? id = Long(fields, "id") ?? DocumentId(document);
        long? orderId = Long(fields, "orderId");
        if (id is null || orderId is null)
        {
            return null;
        }
        if (Boolean(fields, "deleted") == true)
        {
            return null;
        }
        return new SoldItem(
            id.Value,
            orderId.Value,
            Long(fields, "productId") ?? 0,
            String(fields, "name") ?? string.Empty,
            Long(fields, "unitPrice") ?? 0,
            Long(fields, "unitCost") ?? 0,
            Double(fields, "qty") ?? 0);
    }

    /// <summary>
    /// Worked example: a name ending in "/order_items/42" yields 42. A non-numeric last segment
    /// yields null.
    /// </summary>
    private static long? DocumentId(JsonElement document)
        => document.TryGetProperty("name", out JsonElement name)
           && long.TryParse(name.GetString()?.Split('/').LastOrDefault(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long value)
            ? value
            : null;

    // Numeric fields may arrive as integerValue or doubleValue, so accept either shape.
    private static long? Long(JsonElement fields, string name)
        => fields.TryGetProperty(name, out JsonElement value)
           && value.TryGetProperty("integerValue", out JsonElement raw)
           && long.TryParse(raw.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long parsed)
            ? parsed
            : value.ValueKind == JsonValueKind.Object && value.TryGetProperty("doubleValue", out JsonElement whole) && whole.TryGetDouble(out double truncated)
                ? (long)truncated
                : null;

    /// <summary>
    /// doubleValue is read first. Otherwise the integer reading through Long is widened to double,
    /// so an integerValue of "3" gives 3.0.
    /// </summary>
    private static double? Double(JsonElement fields, string name)
        => !fields.TryGetProperty(name, out JsonElement value)
            ? null
            : value.TryGetProperty("doubleValue", out JsonElement float64) && float64.TryGetDouble(out double decimalValue)
                ? decimalValue
                : Long(fields, name) is { } integer ? integer : null;

    private static string? String(JsonElement fields, string name)
        => fields.TryGetProperty(name, out JsonElement value) && value.TryGetProperty("stringValue", out JsonElement raw)
            ? raw.GetString()
            : null;

    private static bool? Boolean(JsonElement fields, string name)
        => fields.TryGetProperty(name, out JsonElement value) && value.TryGetProperty("booleanValue", out JsonElement raw)
            ? raw.GetBoolean()
            : null;
}
