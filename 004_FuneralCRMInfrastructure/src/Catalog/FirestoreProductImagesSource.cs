/*
 * Loads a product's images from the product_images collection. It runs the productDocId query
 * twice, once matching a string value and once an integer value, so documents stored either way
 * are found. Results are merged by document id, so a document matched by both queries appears
 * once. Deleted documents and those without a download URL are dropped, and
 * ProductImageRules.Ordered sets the final order.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Catalog;
using FuneralCRM.Domain.Catalog;
using FuneralCRM.Infrastructure.Authentication;
using FuneralCRM.Infrastructure.Firestore;

namespace FuneralCRM.Infrastructure.Catalog;

public sealed class FirestoreProductImagesSource(HttpClient httpClient, FirestoreProfileOptions options) : IProductImagesSource {
  public async Task<IReadOnlyList<ProductImage>> LoadAsync(AuthSession session, long productId, CancellationToken cancellationToken) {
    ArgumentNullException.ThrowIfNull(session);
    var idText = productId.ToString(CultureInfo.InvariantCulture);
    // Keyed by image id with ordinal comparison; an entry found by the second query overwrites the
    // one from the first.
    var found = new Dictionary<string, ProductImage>(StringComparer.Ordinal);
    foreach (var filterValue in new object[] { new { stringValue = idText }, new { integerValue = idText } })
      foreach (var document in await QueryAsync(filterValue, session.IdToken, cancellationToken).ConfigureAwait(false)) {
        var image = ToImage(document);
        if (image is not null) found[image.Id] = image;
      }
    return ProductImageRules.Ordered(found.Values);
  }

  private static ProductImage? ToImage(FirestoreDocument document) {
    if (document.IsDeleted) return null;
    var url = document.String("downloadUrl");
    // The URL is trimmed. A missing sortOrder becomes long.MaxValue, the highest possible key.
    return string.IsNullOrWhiteSpace(url) ? null : new ProductImage(document.Id, url.Trim(), document.Long("sortOrder") ?? long.MaxValue);
  }
  /// <summary>
  /// The typed value object is placed as the filter's value unchanged, which selects string or
  /// integer matching.
  /// </summary>
  private async Task<IReadOnlyList<FirestoreDocument>> QueryAsync(object value, string token, CancellationToken cancellationToken) {
    var query = new { structuredQuery = new {
      from = new[] { new { collectionId = "product_images" } },
      where = new { fieldFilter = new {
        field = new { fieldPath = "productDocId" },
        op = "EQUAL", value } } } };
    using var request = new HttpRequestMessage(HttpMethod.Post, options.Paths.RunQueryUrl("product_images")) { Headers = { Authorization = new AuthenticationHeaderValue("Bearer", token) }, Content = JsonContent.Create(query) };
    using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
    response.EnsureSuccessStatusCode();
    using var json = JsonDocument.Parse(await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false));
    var documents = new List<FirestoreDocument>();
    // A response that is not a JSON array gives an empty list instead of an error.
    if (json.RootElement.ValueKind != JsonValueKind.Array) return documents;
    foreach (var row in json.RootElement.EnumerateArray())
      if (row.TryGetProperty("document", out var document)) {
        // Rows that FirestoreDocument.From cannot turn into a document are skipped.
        var parsed = FirestoreDocument.From(document); if (parsed is not null) documents.Add(parsed);
      }
    return documents;
  }
}
