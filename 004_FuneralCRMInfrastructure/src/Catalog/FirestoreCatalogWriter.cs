/*
 * Writes catalog products, categories, subcategories and covers to Firestore through its REST API,
 * one PATCH request per document. Every write goes through PatchAsync, which builds an update mask
 * from the keys it is given, so only those fields change and any other fields on the document stay
 * as they are. Deletes are soft: they set deleted to true and stamp updatedAt. When a product is
 * saved with a subcategory list, its current links are read first, and then link documents are
 * added or marked deleted by the difference. A new record with no id gets the current Unix time in
 * milliseconds as its id.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Catalog;
using FuneralCRM.Domain.Catalog;
using FuneralCRM.Infrastructure.Authentication;

namespace FuneralCRM.Infrastructure.Catalog;
public sealed class FirestoreCatalogWriter : ICatalogWriter, ICoverWriter {
  private readonly HttpClient _httpClient; private readonly FirestoreProfileOptions _options; private readonly TimeProvider _timeProvider;
  /// <summary>
  /// When no clock is passed, the system clock is used; passing one fixes the source of every
  /// generated id and timestamp.
  /// </summary>
  public FirestoreCatalogWriter(HttpClient httpClient, FirestoreProfileOptions options, TimeProvider? timeProvider = null) { _httpClient = httpClient; _options = options; _timeProvider = timeProvider ?? TimeProvider.System; }

  public async Task<long> SaveProductAsync(AuthSession session, ProductDraft draft, CancellationToken cancellationToken) {
    // A null draft id gives a new id from the clock, read separately from now, so a new product's
    // id and updatedAt may differ slightly. Blank unit or description becomes null and is stored
    // as nullValue. createdAt is written only when the draft has one; because the mask lists only
    // the keys present, leaving it out keeps any stored createdAt.
    ArgumentNullException.ThrowIfNull(session); ArgumentNullException.ThrowIfNull(draft); var id = draft.Id ?? _timeProvider.GetUtcNow().ToUnixTimeMilliseconds(); var now = _timeProvider.GetUtcNow().ToUnixTimeMilliseconds(); var fields = new Dictionary<string, object?> {["id"] = id, ["categoryId"] = draft.CategoryId, ["name"] = draft.Name.Trim(), ["unitPrice"] = draft.UnitPrice, ["costPrice"] = draft.CostPrice, ["unit"] = Trimmed(draft.Unit), ["description"] = Trimmed(draft.Description), ["updatedAt"] = now, ["deleted"] = false, ["salaryDriverAmount"] = draft.SalaryDriverAmount, ["salaryBrigadeAmount"] = draft.SalaryBrigadeAmount, ["salarySanitaryAmount"] = draft.SalarySanitaryAmount, ["salaryWorkerAmount"] = draft.SalaryWorkerAmount, ["excludeFromSalaryPercent"] = draft.ExcludeFromSalaryPercent}; if (draft.CreatedAt is { } created) fields["createdAt"] = created.ToUnixTimeMilliseconds();
    // The product document is patched before any links. A failure there throws before links are
    // touched. A null SubcategoryIds leaves the existing links alone.
    await PatchAsync("products", id.ToString(CultureInfo.InvariantCulture), fields, session, cancellationToken).ConfigureAwait(false); if (draft.SubcategoryIds is { } subs) await SetSubcategoriesAsync(session, id, subs, cancellationToken).ConfigureAwait(false); return id;
  }
  /// <summary>
  /// A soft delete: the mask holds only deleted and updatedAt, so every other product field is
  /// kept.
  /// </summary>
  public Task DeleteProductAsync(AuthSession session, long productId, CancellationToken cancellationToken) { ArgumentNullException.ThrowIfNull(session); return PatchAsync("products", productId.ToString(CultureInfo.InvariantCulture), new Dictionary<string, object?> { ["deleted"] = true, ["updatedAt"] = _timeProvider.GetUtcNow().ToUnixTimeMilliseconds() }, session, cancellationToken); }
  /// <summary>
  /// Uses the same id rule as products: the draft's id, or the current time in milliseconds when it
  /// has none.
  /// </summary>
  public async Task<long> SaveCategoryAsync(AuthSession session, CategoryDraft draft, CancellationToken cancellationToken) { ArgumentNullException.ThrowIfNull(session); ArgumentNullException.ThrowIfNull(draft); var id = draft.Id ?? _timeProvider.GetUtcNow().ToUnixTimeMilliseconds(); await PatchAsync("categories", id.ToString(CultureInfo.InvariantCulture), new Dictionary<string, object?> { ["id"] = id, ["name"] = draft.Name.Trim(), ["sortOrder"] = draft.SortOrder, ["updatedAt"] = _timeProvider.GetUtcNow().ToUnixTimeMilliseconds(), ["deleted"] = false }, session, cancellationToken).ConfigureAwait(false); return id; }
  public async Task<long> SaveSubcategoryAsync(AuthSession session, SubcategoryDraft draft, CancellationToken cancellationToken) { ArgumentNullException.ThrowIfNull(session); ArgumentNullException.ThrowIfNull(draft); var id = draft.Id ?? _timeProvider.GetUtcNow().ToUnixTimeMilliseconds(); await PatchAsync("subcategories", id.ToString(CultureInfo.InvariantCulture), new Dictionary<string, object?> { ["id"] = id, ["categoryId"] = draft.CategoryId, ["name"] = draft.Name.Trim(), ["sortOrder"] = draft.SortOrder, ["updatedAt"] = _timeProvider.GetUtcNow().ToUnixTimeMilliseconds(), ["deleted"] = false }, session, cancellationToken).ConfigureAwait(false); return id; }
  public Task DeleteSubcategoryAsync(AuthSession session, long subcategoryId, CancellationToken cancellationToken) { ArgumentNullException.ThrowIfNull(session); return PatchAsync("subcategories", subcategoryId.ToString(CultureInfo.InvariantCulture), new Dictionary<string, object?> { ["deleted"] = true, ["updatedAt"] = _timeProvider.GetUtcNow().ToUnixTimeMilliseconds() }, session, cancellationToken); }

  /// <summary>
  /// Link writes run one by one and not as a batch, so a failure partway leaves some links changed
  /// and others not. All of them share one updatedAt value.
  /// </summary>
  private async Task SetSubcategoriesAsync(AuthSession session, long productId, IReadOnlyList<long> wanted, CancellationToken cancellationToken) {
    var (add, remove) = CatalogEditRules.SubcategoryDiff(await CurrentSubcategoriesAsync(session, productId, cancellationToken).ConfigureAwait(false), wanted); var now = _timeProvider.GetUtcNow().ToUnixTimeMilliseconds();
    // Added links are written with deleted false. This clears a soft delete on whatever document
    // LinkId names for this pair.
    foreach (var subcategoryId in add) await PatchAsync("product_subcats", CatalogEditRules.LinkId(productId, subcategoryId), new Dictionary<string, object?> { ["productId"] = productId, ["subcategoryId"] = subcategoryId, ["deleted"] = false, ["updatedAt"] = now }, session, cancellationToken).ConfigureAwait(false);
    // Removed links get only deleted and updatedAt in the mask, so their productId and
    // subcategoryId stay stored.
    foreach (var subcategoryId in remove) await PatchAsync("product_subcats", CatalogEditRules.LinkId(productId, subcategoryId), new Dictionary<string, object?> { ["deleted"] = true, ["updatedAt"] = now }, session, cancellationToken).ConfigureAwait(false);
  }
  private async Task<IReadOnlyList<long>> CurrentSubcategoriesAsync(AuthSession session, long productId, CancellationToken cancellationToken) {
    // The product id filter is sent as a decimal string under integerValue, which is how the REST
    // format encodes 64-bit integers.
    var query = new { structuredQuery = new { from = new[] { new { collectionId = "product_subcats" } }, where = new { fieldFilter = new { field = new { fieldPath = "productId" }, op = "EQUAL", value = new { integerValue = productId.ToString(CultureInfo.InvariantCulture) } } } } };
    using var request = new HttpRequestMessage(HttpMethod.Post, _options.Paths.RunQueryUrl("product_subcats")) { Headers = { Authorization = new("Bearer", session.IdToken) }, Content = JsonContent.Create(query) }; using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false); response.EnsureSuccessStatusCode();
    using var json = JsonDocument.Parse(await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false)); var ids = new List<long>();
    // A row counts only when it has a document with fields and a subcategoryId whose integerValue
    // parses as a long. It must also be not deleted: deleted is missing, has no booleanValue, or
    // is false. Rows without a document are skipped, and so are bad ids.
    foreach (var row in json.RootElement.EnumerateArray()) if (row.TryGetProperty("document", out var document) && document.TryGetProperty("fields", out var fields) && (!fields.TryGetProperty("deleted", out var deleted) || !deleted.TryGetProperty("booleanValue", out var value) || !value.GetBoolean()) && fields.TryGetProperty("subcategoryId", out var id) && id.TryGetProperty("integerValue", out var number) && long.TryParse(number.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)) ids.Add(parsed);
    return ids;
  }
  public async Task SetCoverAsync(AuthSession session, CoverOwner owner, long ownerId, UploadedCover cover, CancellationToken cancellationToken) {
    // Any owner value other than Subcategory or Category is written to the products collection.
    ArgumentNullException.ThrowIfNull(session); ArgumentNullException.ThrowIfNull(cover); var collection = owner is CoverOwner.Subcategory ? "subcategories" : owner is CoverOwner.Category ? "categories" : "products";
    await PatchAsync(collection, ownerId.ToString(CultureInfo.InvariantCulture), new Dictionary<string, object?> { ["coverUrl"] = cover.PublicUrl, ["updatedAt"] = _timeProvider.GetUtcNow().ToUnixTimeMilliseconds() }, session, cancellationToken).ConfigureAwait(false);
    // Only product covers also get an entry in product_images; category and subcategory covers
    // stop after the coverUrl patch.
    if (owner != CoverOwner.Product) return;
    // The image document id is the cover's id. productDocId is stored as a string, which matches
    // the string filter used when product images are loaded, and sortOrder 0 is stored as an
    // integer.
    await PatchAsync("product_images", cover.Id, new Dictionary<string, object?> { ["productDocId"] = ownerId.ToString(CultureInfo.InvariantCulture), ["productId"] = ownerId, ["path"] = CoverRules.StoragePath(cover.Id), ["downloadUrl"] = cover.PublicUrl, ["sortOrder"] = 0L }, session, cancellationToken).ConfigureAwait(false);
  }
  private async Task PatchAsync(string collection, string documentId, IReadOnlyDictionary<string, object?> fields, AuthSession session, CancellationToken cancellationToken) {
    // For example, keys deleted and updatedAt give
    // "?updateMask.fieldPaths=deleted&updateMask.fieldPaths=updatedAt". Each name is URL-escaped,
    // and TrimStart removes the leading ampersand left by the first key.
    var mask = string.Concat(fields.Keys.Select(field => "&updateMask.fieldPaths=" + Uri.EscapeDataString(field))); var url = _options.Paths.DocumentUrl(collection, documentId) + "?" + mask.TrimStart('&');
    // Each value is wrapped by Value into its typed form. A non-success status throws, so callers
    // stop at the first failed write.
    using var request = new HttpRequestMessage(HttpMethod.Patch, url) { Headers = { Authorization = new("Bearer", session.IdToken) }, Content = JsonContent.Create(new { fields = fields.ToDictionary(pair => pair.Key, pair => Value(pair.Value)) }) }; using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false); response.EnsureSuccessStatusCode();
  }
  /// <summary>
  /// Maps values to Firestore typed values: integers go as decimal strings in integerValue, as the
  /// REST format requires; anything not null, bool, long, int or double is sent as its invariant-culture
  /// text, so a decimal price is stored as a string.
  /// </summary>
  private static string? Trimmed(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim(); private static object Value(object? value) => value switch { null => new { nullValue = (string?)null }, bool boolean => new { booleanValue = boolean }, long number => new { integerValue = number.ToString(CultureInfo.InvariantCulture) }, int number => new { integerValue = number.ToString(CultureInfo.InvariantCulture) }, double number => new { doubleValue = number }, _ => new { stringValue = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty } };
}
