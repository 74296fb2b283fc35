/*
 * Reads one order, its line items and, when the organization's permissions include
 * "canSeeFinancials", its payments from the Core API, and assembles them into a single snapshot.
 * The three resources come from separate requests, so their version stamps are compared. The whole
 * read repeats up to three times until order, items and payments agree, and fails with a 409
 * "order_changed" if they never do. Each row is checked strictly by the private parsers, which
 * throw CoreApiException on any missing, mistyped or out-of-range field instead of filling in
 * defaults. Read authority is validated before the first request and again before returning, and
 * the Core order id is mapped to a local id through ICoreOpaqueIds.
 */
using System.Text.Json;
using FuneralCRM.Application.CoreApi;

namespace FuneralCRM.Infrastructure.CoreApi;

public sealed class CoreOrderDetailsSource : ICoreOrderDetailsSource
{
    private readonly CoreApiClient _api;
    private readonly ICoreOpaqueIds _ids;

    public CoreOrderDetailsSource(CoreApiClient api, ICoreOpaqueIds ids)
    {
        _api = api;
        _ids = ids;
    }

    public async Task<CoreOrderDetailsSnapshot> ReadAsync(
        CoreSnapshot session,
        string orderId,
        CancellationToken ct)
    {
        // orderId goes through CoreOrderIntent.Id before it is concatenated into the request path
        // below; the returned value is not used.
        CoreOrderIntent.Id(orderId);
        await _api.ValidateReadAuthorityAsync(session, ct).ConfigureAwait(false);
        var path = "/v1/tenants/" + session.TenantId + "/orders/" + orderId;
        // Each attempt re-reads order, items and payments from scratch, so a returned snapshot
        // never combines responses from different versions.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            var order = await _api.RequestAsync<JsonElement>(path, null, null, session, ct: ct)
                .ConfigureAwait(false);
            // A response for a different id is treated as malformed and thrown at once, not
            // retried.
            if (CoreRecordsReader.RequiredId(order, "id") != orderId) {
                throw new CoreApiException("invalid_order");
            }
            var version = CoreRecordsReader.Version(order);
            var itemsResponse = await _api.RequestAsync<JsonElement>(
                path + "/items", null, null, session, ct: ct).ConfigureAwait(false);
            var observedVersion = CoreRecordsReader.Version(itemsResponse);
            // Without the permission no payments request is made, payments stays null and the
            // version check below compares only order and items.
            JsonElement? paymentsResponse = session.Context.Organization.Perms.Contains("canSeeFinancials")
                ? await _api.RequestAsync<JsonElement>(path + "/payments", null, null, session, ct: ct)
                    .ConfigureAwait(false)
                : null;
            // For example, order version 7 with items version 8 means the order changed between
            // requests, so this attempt is dropped and the loop tries again.
            if (version != observedVersion || (paymentsResponse is { } paymentPage &&
                CoreRecordsReader.Version(paymentPage) != version))
            {
                continue;
            }
            // More than 200 item rows is rejected as "invalid_response" rather than truncated;
            // line ids must then be distinct under ordinal comparison.
            var itemRows = Array(itemsResponse, "items", 200);
            var lines = itemRows.Select(row => ParseLine(row, orderId)).ToArray();
            Unique(lines.Select(l => l.Id));
            CoreOrderPaymentSnapshot? payments = null;
            if (paymentsResponse is { } p)
            {
                // The payment snapshot takes the order's version and requires a page-level
                // paidAmount; a missing one throws "invalid_money".
                var rows = Array(p, "payments", 100000);
                var projected = rows.Select(row => ParsePayment(row, orderId)).ToArray();
                Unique(projected.Select(payment => payment.Id));
                payments = new CoreOrderPaymentSnapshot(
                    version, Money(p, "paidAmount") ?? throw new CoreApiException("invalid_money"), projected);
            }
            // Only the one Core order id is mapped, inside the current user and tenant scope, and
            // the result is indexed by that id below.
            var localIds = await _ids.MapAsync(
                new CoreDataScope(session.Credentials.User.Id, session.TenantId), "orders",
                new[] { orderId }, ct).ConfigureAwait(false);
            // Authority is validated a second time after all reads, before anything is returned.
            await _api.ValidateReadAuthorityAsync(session, ct).ConfigureAwait(false);
            // CanSeeProtected, computed from role and permissions, governs what SafeRecord and
            // Read expose; the snapshot is stamped with the current UTC time, the user and tenant
            // scope, and the session's cache stamp and generation.
            return new CoreOrderDetailsSnapshot(
                new CoreRecord(
                    localIds[orderId], orderId, version,
                    CoreOrderCheckoutReadback.SafeRecord(order, CoreCheckoutSchema.CanSeeProtected(
                        session.Context.Organization.Role, session.Context.Organization.Perms))),
                lines, payments, DateTimeOffset.UtcNow,
                CoreOrderCheckoutReadback.Read(order, CoreCheckoutSchema.CanSeeProtected(
                    session.Context.Organization.Role, session.Context.Organization.Perms)),
                new CoreDataScope(session.Credentials.User.Id, session.TenantId),
                session.CacheStamp, session.Generation);
        }
        // Reached only after all three attempts saw mismatched versions.
        throw new CoreApiException("order_changed", 409);
    }

    /// <summary>
    /// productVersion must be a positive Int32, itemType must be null, "PRODUCT" or "SERVICE", and
    /// qty must be a JSON number, which CoreQuantity.Normalize then converts.
    /// </summary>
    private static CoreOrderLine ParseLine(JsonElement row, string orderId)
    {
        if (CoreRecordsReader.RequiredId(row, "orderId") != orderId) {
            throw new CoreApiException("invalid_order_line");
        }
        if (!row.TryGetProperty("productVersion", out var productVersion) ||
            productVersion.ValueKind != JsonValueKind.Number ||
            !productVersion.TryGetInt32(out var productVersionNumber) ||
            productVersionNumber <= 0) {
            throw new CoreApiException("invalid_version");
        }
        var version = productVersionNumber;
        var type = Text(row, "itemType");
        if (type is not (null or "PRODUCT" or "SERVICE")) {
            throw new CoreApiException("invalid_item_type");
        }
        if (!row.TryGetProperty("qty", out var qty) ||
            qty.ValueKind != JsonValueKind.Number || !qty.TryGetDecimal(out var qtyValue)) {
            throw new CoreApiException("invalid_quantity");
        }
        var quantity = CoreQuantity.Normalize(qtyValue);
        var unitPrice = Money(row, "unitPrice") ?? throw new CoreApiException("invalid_money");
        // A non-null sizeSelection requires an explicit baseUnitPrice. Without one, baseUnitPrice
        // falls back to unitPrice, so a row with unitPrice 1500 and neither field yields
        // baseUnitPrice 1500.
        if (!row.TryGetProperty("baseUnitPrice", out _) && row.TryGetProperty("sizeSelection", out var sizeSelection) &&
            sizeSelection.ValueKind != JsonValueKind.Null)
        {
            throw new CoreApiException("invalid_size_selection");
        }
        var baseUnitPrice = row.TryGetProperty("baseUnitPrice", out _)
            ? Money(row, "baseUnitPrice") ?? throw new CoreApiException("invalid_money")
            : unitPrice;
        CoreSizeSelectionQuote? selection = null;
        // An absent or null sizeSelection means no selection; otherwise it must be an object with
        // optionId, a version and a name, while extraPrice may be missing.
        if (row.TryGetProperty("sizeSelection", out var s) && s.ValueKind != JsonValueKind.Null)
        {
            if (s.ValueKind != JsonValueKind.Object) throw new CoreApiException("invalid_size_selection");
            var option = CoreRecordsReader.RequiredId(s, "optionId");
            var optionVersion = CoreRecordsReader.Version(s);
            var optionName = Text(s, "name") ?? throw new CoreApiException("invalid_size_selection");
            selection = new CoreSizeSelectionQuote(
                option, optionVersion, optionName, Money(s, "extraPrice"));
        }
        // name and lineTotal are required, while categoryId, unit, note and unitCost may be null.
        return new CoreOrderLine(
            CoreRecordsReader.RequiredId(row, "id"), CoreRecordsReader.RequiredId(row, "productId"),
            version, Text(row, "name") ?? throw new CoreApiException("invalid_order_line"),
            OptionalId(row, "categoryId"), type, Text(row, "unit"), Text(row, "note"),
            quantity, unitPrice,
            Money(row, "lineTotal") ?? throw new CoreApiException("invalid_money"),
            Money(row, "unitCost"), baseUnitPrice, selection);
    }

    private static CoreOrderPayment ParsePayment(JsonElement row, string orderId)
    {
        if (CoreRecordsReader.RequiredId(row, "orderId") != orderId) {
            throw new CoreApiException("invalid_payment");
        }
        var amount = Money(row, "amount");
        var type = Text(row, "type");
        // "is not > 0" rejects a missing amount as well as zero and negative ones; type must be
        // one of the five listed codes.
        if (amount is not > 0 || type is not ("CASH" or "TRANSFER" or "TERMINAL" or "CARD" or "OTHER")) {
            throw new CoreApiException("invalid_payment");
        }
        // createdAt is required; voidedAt is parsed only when it is a non-null string, so an
        // absent or null value leaves the payment unvoided.
        return new CoreOrderPayment(
            CoreRecordsReader.RequiredId(row, "id"), amount.Value, type!, Text(row, "note"),
            Date(row, "createdAt"), Text(row, "voidedAt") is null ? null : Date(row, "voidedAt"),
            Text(row, "voidReason"));
    }

    /// <summary>
    /// Wraps the row in a CoreRecord with fixed id, key and version only to reuse its Cents reader;
    /// each caller decides whether a null result is an error.
    /// </summary>
    private static long? Money(JsonElement row, string name) =>
        new CoreRecord(0, "read", 1, row).Cents(name);

    /// <summary>
    /// An absent or JSON-null property gives null; any non-string kind throws, so numbers or
    /// booleans are never turned into text.
    /// </summary>
    private static string? Text(JsonElement row, string key)
    {
        if (!row.TryGetProperty(key, out var value) || value.ValueKind == JsonValueKind.Null)
            return null;
        if (value.ValueKind != JsonValueKind.String) {
            throw new CoreApiException("invalid_response");
        }
        return value.GetString();
    }

    /// <summary>
    /// An absent or null id gives null; a present one must pass RequiredId.
    /// </summary>
    private static string? OptionalId(JsonElement row, string key) =>
        Text(row, key) is null ? null : CoreRecordsReader.RequiredId(row, key);

    /// <summary>
    /// The pattern requires ISO 8601 with an explicit "Z" or ±hh:mm offset and at most seven
    /// fraction digits, the tick precision of DateTimeOffset; a value with no zone fails before
    /// TryParse runs.
    /// </summary>
    private static DateTimeOffset Date(JsonElement row, string key)
    {
        var text = Text(row, key);
        if (text is null || !System.Text.RegularExpressions.Regex.IsMatch(text,
                @"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}(?:\.\d{1,7})?(?:Z|[+-]\d{2}:\d{2})$",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant) ||
            !DateTimeOffset.TryParse(text,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var result)) {
            throw new CoreApiException("invalid_date");
        }
        return result;
    }

    /// <summary>
    /// The length limit is checked on the whole array, so an oversized array is refused rather than
    /// cut; enumeration is lazy.
    /// </summary>
    private static IEnumerable<JsonElement> Array(JsonElement root, string key, int limit)
    {
        if (!root.TryGetProperty(key, out var value) || value.ValueKind != JsonValueKind.Array ||
            value.GetArrayLength() > limit)
            throw new CoreApiException("invalid_response");
        return value.EnumerateArray();
    }

    /// <summary>
    /// Comparison is ordinal, so ids differing only in letter case count as distinct.
    /// </summary>
    private static void Unique(IEnumerable<string> values)
    {
        var array = values.ToArray();
        if (array.Distinct(StringComparer.Ordinal).Count() != array.Length) {
            throw new CoreApiException("duplicate_record");
        }
    }
}
