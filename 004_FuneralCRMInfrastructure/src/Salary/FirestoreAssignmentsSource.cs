/*
 * Reads and writes order assignments, salary records, orders, order items and products through the
 * Firestore REST API, using the caller's session ID token as a bearer token on every request.
 * Reads build a structuredQuery, post it through RunQueryAsync and map each returned
 * FirestoreDocument into a domain record. Writes go through PatchAsync, which sends only the given
 * fields with a matching update mask. Deletes are soft: they set deleted to true and refresh
 * updatedAt, and the read paths skip such documents. TotalsAsync first loads an order's items and
 * then loads the products for those items.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Salary;
using FuneralCRM.Domain.Salary;
using FuneralCRM.Infrastructure.Authentication;
using FuneralCRM.Infrastructure.Firestore;

namespace FuneralCRM.Infrastructure.Salary;

/// <summary>
/// Inicializálja a(z) FirestoreAssignmentsSource osztályt.
/// </summary>
public sealed class FirestoreAssignmentsSource(
    HttpClient httpClient,
    FirestoreProfileOptions options,
    TimeProvider? timeProvider = null) : IAssignmentsSource, IOrderSalarySource, ISalaryRecordWriter
{
    /// <summary>
    /// Visszaadja a(z) OfOrderAsync adatait.
    /// </summary>
    public Task<IReadOnlyList<OrderAssignment>> OfOrderAsync(AuthSession session, long orderId, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        // The order id is sent as an integerValue, so the filter matches only documents whose
        // orderId is stored as an integer.
        return QueryAsync(session, "orderId", new { integerValue = Text(orderId) }, cancellationToken);
    }

    /// <summary>
    /// Visszaadja a(z) OfStaffAsync adatait.
    /// </summary>
    public Task<IReadOnlyList<OrderAssignment>> OfStaffAsync(AuthSession session, string staffId, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        // Firestore equality is type-sensitive, so this matches only documents whose staffId is
        // stored as a string, even though ToAssignment also accepts integer staff ids.
        return QueryAsync(session, "staffId", new { stringValue = staffId }, cancellationToken);
    }

    /// <summary>
    /// Végrehajtja a(z) SaveAsync műveletet.
    /// </summary>
    public Task SaveAsync(AuthSession session, OrderAssignment assignment, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(assignment);

        const string collection = "order_assignments";
        // The document id is the invariant text of the assignment id, so saving the same id again
        // patches the same document.
        var documentId = Text(assignment.Id);
        var fields = new Dictionary<string, object?>
        {
            ["id"] = assignment.Id,
            ["orderId"] = assignment.OrderId,
            ["staffId"] = assignment.StaffId,
            ["staffName"] = assignment.StaffName,
            ["serviceType"] = assignment.ServiceTypes,
            ["assignedBy"] = assignment.AssignedBy,
            ["assignedAt"] = assignment.AssignedAt.ToUnixTimeMilliseconds(),
            ["scheduledStartAt"] = assignment.ScheduledStartAt?.ToUnixTimeMilliseconds(),
            ["scheduledEndAt"] = assignment.ScheduledEndAt?.ToUnixTimeMilliseconds(),
            ["isLead"] = assignment.IsLead,
            ["status"] = assignment.Status,
            ["confirmedAt"] = assignment.ConfirmedAt?.ToUnixTimeMilliseconds(),
            ["completedAt"] = assignment.CompletedAt?.ToUnixTimeMilliseconds(),
            ["calculatedAmount"] = assignment.CalculatedAmount,
            ["notes"] = assignment.Notes,
            ["updatedAt"] = assignment.UpdatedAt.ToUnixTimeMilliseconds(),
            ["deleted"] = false,
        };
        // A Firestore patch without a precondition creates the document if it is missing, so
        // SaveAsync handles both insert and update. Fields not listed here are left untouched
        // because of the update mask.
        return PatchAsync(collection, documentId, fields, session, cancellationToken);
    }

    /// <summary>
    /// Explicit implementation, because IAssignmentsSource and ISalaryRecordWriter both declare
    /// DeleteAsync with the same signature. Callers must hold the interface type to reach it.
    /// </summary>
    Task IAssignmentsSource.DeleteAsync(AuthSession session, long assignmentId, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        // The injected TimeProvider, when present, lets tests fix the timestamp. Otherwise the
        // system clock is used.
        var timestamp = (timeProvider ?? TimeProvider.System).GetUtcNow().ToUnixTimeMilliseconds();
        // Only deleted and updatedAt are in the mask, so every other field of the assignment is
        // kept. The read paths then hide the document through IsDeleted.
        return PatchAsync("order_assignments", Text(assignmentId), new Dictionary<string, object?>
        {
            ["deleted"] = true,
            ["updatedAt"] = timestamp,
        }, session, cancellationToken);
    }

    Task ISalaryRecordWriter.DeleteAsync(AuthSession session, long recordId, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        var timestamp = (timeProvider ?? TimeProvider.System).GetUtcNow().ToUnixTimeMilliseconds();
        // Same soft delete as the assignment variant, but aimed at the salary_records collection.
        return PatchAsync("salary_records", Text(recordId), new Dictionary<string, object?>
        {
            ["deleted"] = true,
            ["updatedAt"] = timestamp,
        }, session, cancellationToken);
    }

    /// <summary>
    /// Végrehajtja a(z) SaveAsync műveletet.
    /// </summary>
    public Task SaveAsync(AuthSession session, SalaryRecord record, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(record);

        const string collection = "salary_records";
        var documentId = Text(record.Id);
        var fields = new Dictionary<string, object?>
        {
            ["id"] = record.Id,
            ["staffId"] = record.StaffId,
            ["staffName"] = record.StaffName,
            ["orderId"] = record.OrderId,
            ["assignmentId"] = record.AssignmentId,
            ["type"] = record.Type,
            ["amount"] = record.Amount,
            ["description"] = record.Description,
            ["date"] = record.Date.ToUnixTimeMilliseconds(),
            ["createdBy"] = record.CreatedBy,
            ["createdAt"] = record.CreatedAt.ToUnixTimeMilliseconds(),
            ["isPaid"] = record.IsPaid,
            ["paidAt"] = record.PaidAt?.ToUnixTimeMilliseconds(),
            ["updatedAt"] = (timeProvider ?? TimeProvider.System).GetUtcNow().ToUnixTimeMilliseconds(),
            ["deleted"] = false,
        };
        return PatchAsync(collection, documentId, fields, session, cancellationToken);
    }

    /// <summary>
    /// Végrehajtja a(z) TotalsAsync műveletet.
    /// </summary>
    public async Task<ProductSalaryTotals> TotalsAsync(AuthSession session, long orderId, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);

        // Items without a productId or marked deleted are already dropped by ItemsAsync.
        var items = await ItemsAsync(session, orderId, cancellationToken).ConfigureAwait(false);
        if (items.Count == 0)
            return new ProductSalaryTotals(0, 0, 0, 0, 0);

        // Distinct product ids keep the product lookup to one entry per product, even when several
        // items share it.
        var products = await ProductsAsync(session, items.Select(item => item.ProductId).Distinct().ToArray(), cancellationToken).ConfigureAwait(false);
        var driver = 0L;
        var brigade = 0L;
        var sanitary = 0L;
        var worker = 0L;
        var ignored = 0L;
        foreach (var item in items)
        {
            // An item whose product was not found adds nothing, not even to the ignored total.
            if (!products.TryGetValue(item.ProductId, out var product))
                continue;
            // Salary amounts are added once per item row, not multiplied by quantity, and only
            // when at least one of the four is positive. A product whose amounts are all zero or
            // negative therefore contributes nothing.
            if (product.Driver > 0 || product.Brigade > 0 || product.Sanitary > 0 || product.Worker > 0)
            {
                driver += product.Driver;
                brigade += product.Brigade;
                sanitary += product.Sanitary;
                worker += product.Worker;
            }
            // The ignored total is the item's line price truncated to a whole number. For example,
            // a unit price of 999 with quantity 0.5 gives 499.5, which adds 499.
            if (product.ExcludeFromPercent)
                ignored += (long)(item.UnitPrice * item.Quantity);
        }
        return new ProductSalaryTotals(driver, brigade, sanitary, worker, ignored);
    }

    /// <summary>
    /// Végrehajtja a(z) OrderAsync műveletet.
    /// </summary>
    public async Task<(long TotalPrice, DateTimeOffset? BurialAt)> OrderAsync(AuthSession session, long orderId, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);

        // Returns the order's total price and burial time. A missing order yields (0, null)
        // instead of an error.
        using var request = new HttpRequestMessage(HttpMethod.Get, options.Paths.DocumentUrl("orders", Text(orderId)));
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", session.IdToken);
        using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            return (0, null);
        // Any other non-success status throws HttpRequestException.
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false));
        var row = FirestoreDocument.From(document.RootElement);
        // If the body does not parse into a FirestoreDocument, both values fall back to 0 and
        // null.
        return (row?.Long("totalPrice") ?? 0, row?.Timestamp("burialAt"));
    }

    /// <summary>
    /// Shared query for assignments by a single equality field. The field value must already be
    /// wrapped in its Firestore typed form by the caller.
    /// </summary>
    private async Task<IReadOnlyList<OrderAssignment>> QueryAsync(
        AuthSession session,
        string field,
        object value,
        CancellationToken cancellationToken)
    {
        var query = new
        {
            structuredQuery = new Dictionary<string, object?>
            {
                ["from"] = new object[] { new { collectionId = "order_assignments" } },
                ["where"] = new
                {
                    fieldFilter = new
                    {
                        field = new { fieldPath = field },
                        op = "EQUAL",
                        value,
                    },
                },
                ["limit"] = 200,
            },
        };
        var documents = await RunQueryAsync("order_assignments", query, session, cancellationToken).ConfigureAwait(false);
        var assignments = new List<OrderAssignment>();
        foreach (var document in documents)
        {
            if (document.IsDeleted)
                continue;
            var assignment = ToAssignment(document);
            if (assignment is not null)
                assignments.Add(assignment);
        }
        return assignments;
    }

    private static OrderAssignment? ToAssignment(FirestoreDocument document)
    {
        // The id comes from the stored id field, or else from the document's own Id if it parses
        // as a long. A document with neither is skipped.
        var id = document.Long("id") ?? (long.TryParse(document.Id, out var parsed) ? parsed : null);
        if (!id.HasValue)
            return null;
        return new OrderAssignment(
            id.Value,
            document.Long("orderId") ?? 0,
            document.String("staffId") ?? document.Long("staffId")?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
            document.String("staffName") ?? string.Empty,
            document.String("serviceType") ?? string.Empty,
            document.String("assignedBy") ?? string.Empty,
            Moment(document.Long("assignedAt")) ?? DateTimeOffset.UnixEpoch,
            Moment(document.Long("scheduledStartAt")),
            Moment(document.Long("scheduledEndAt")),
            document.Boolean("isLead") ?? false,
            document.String("status") ?? "PENDING",
            Moment(document.Long("confirmedAt")),
            Moment(document.Long("completedAt")),
            document.Long("calculatedAmount") ?? 0,
            document.String("notes"),
            Moment(document.Long("updatedAt")) ?? DateTimeOffset.UnixEpoch);
    }

    /// <summary>
    /// Loads every order_items document for the order without a limit. It keeps the product id,
    /// unit price and qty of each non-deleted item.
    /// </summary>
    private async Task<IReadOnlyList<OrderItemRow>> ItemsAsync(
        AuthSession session,
        long orderId,
        CancellationToken cancellationToken)
    {
        var query = new
        {
            structuredQuery = new Dictionary<string, object?>
            {
                ["from"] = new object[] { new { collectionId = "order_items" } },
                ["where"] = new
                {
                    fieldFilter = new
                    {
                        field = new { fieldPath = "orderId" },
                        op = "EQUAL",
                        value = new { integerValue = Text(orderId) },
                    },
                },
            },
        };
        var documents = await RunQueryAsync("order_items", query, session, cancellationToken).ConfigureAwait(false);
        var items = new List<OrderItemRow>();
        foreach (var document in documents)
        {
            if (document.IsDeleted || document.Long("productId") is not { } productId)
                continue;
            // Missing price or quantity counts as zero, which makes that item's ignored amount
            // zero.
            items.Add(new OrderItemRow(productId, document.Long("unitPrice") ?? 0, document.Double("qty") ?? 0));
        }
        return items;
    }

    private async Task<IReadOnlyDictionary<long, ProductSalaryRow>> ProductsAsync(
        AuthSession session,
        IReadOnlyList<long> productIds,
        CancellationToken cancellationToken)
    {
        var products = new Dictionary<long, ProductSalaryRow>();
        // Each IN filter carries at most 30 values, which is Firestore's limit for IN. For
        // example, 65 product ids produce three queries of 30, 30 and 5.
        foreach (var chunk in productIds.Chunk(30))
        {
            var query = new
            {
                structuredQuery = new Dictionary<string, object?>
                {
                    ["from"] = new object[] { new { collectionId = "products" } },
                    ["where"] = new
                    {
                        fieldFilter = new
                        {
                            field = new { fieldPath = "id" },
                            op = "IN",
                            value = new { arrayValue = new { values = chunk.Select(id => (object)new { integerValue = Text(id) }).ToArray() } },
                        },
                    },
                },
            };
            var documents = await RunQueryAsync("products", query, session, cancellationToken).ConfigureAwait(false);
            foreach (var document in documents)
            {
                if (document.Long("id") is not { } id)
                    continue;
                // Documents are keyed by their id field. A repeated id overwrites the earlier
                // entry, and a missing salary amount counts as zero.
                products[id] = new ProductSalaryRow(
                    document.Long("salaryDriverAmount") ?? 0,
                    document.Long("salaryBrigadeAmount") ?? 0,
                    document.Long("salarySanitaryAmount") ?? 0,
                    document.Long("salaryWorkerAmount") ?? 0,
                    document.Boolean("excludeFromSalaryPercent") ?? false);
            }
        }
        return products;
    }

    /// <summary>
    /// Posts a runQuery request and returns the parsed documents in response order. A non-success
    /// status throws.
    /// </summary>
    private async Task<IReadOnlyList<FirestoreDocument>> RunQueryAsync(
        string collection,
        object query,
        AuthSession session,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, options.Paths.RunQueryUrl(collection));
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", session.IdToken);
        request.Content = JsonContent.Create(query);
        using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false));
        var rows = new List<FirestoreDocument>();
        foreach (var item in document.RootElement.EnumerateArray())
        {
            // runQuery answers with an array in which some entries carry no document, such as the
            // lone readTime entry returned when nothing matches. These entries are skipped.
            if (!item.TryGetProperty("document", out var raw))
                continue;
            if (FirestoreDocument.From(raw) is { } parsed)
                rows.Add(parsed);
        }
        return rows;
    }

    private async Task PatchAsync(
        string collection,
        string documentId,
        IReadOnlyDictionary<string, object?> fields,
        AuthSession session,
        CancellationToken cancellationToken)
    {
        // Builds one updateMask.fieldPaths parameter per field name. The leading ampersand is
        // trimmed below, giving for example
        // ?updateMask.fieldPaths=deleted&updateMask.fieldPaths=updatedAt.
        var mask = string.Concat(fields.Keys.Select(field => "&updateMask.fieldPaths=" + Uri.EscapeDataString(field)));
        var url = options.Paths.DocumentUrl(collection, documentId) + "?" + mask.TrimStart('&');
        using var request = new HttpRequestMessage(HttpMethod.Patch, url);
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", session.IdToken);
        // Each value is wrapped into a Firestore typed value by Value. The body and the mask list
        // the same keys, so no masked field is cleared by omission.
        request.Content = JsonContent.Create(new { fields = fields.ToDictionary(pair => pair.Key, pair => Value(pair.Value)) });
        using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Zero, negative and null all map to null, so a stored 0 reads as no timestamp.
    /// </summary>
    private static DateTimeOffset? Moment(long? milliseconds) =>
        milliseconds is > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(milliseconds.Value) : null;
    /// <summary>
    /// Invariant culture keeps integerValue strings and document ids free of locale-specific
    /// formatting.
    /// </summary>
    private static string Text(long value) => value.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Only null, bool and long get their own Firestore types. Any other value, such as an int or a
    /// double, is written as a stringValue from its ToString.
    /// </summary>
    private static object Value(object? value) => value switch
    {
        null => new { nullValue = (string?)null },
        bool boolean => new { booleanValue = boolean },
        long integer => new { integerValue = Text(integer) },
        _ => new { stringValue = value.ToString() ?? string.Empty },
    };

    /// <summary>
    /// One order item as needed for the totals: product id, unit price and a fractional quantity.
    /// </summary>
    private sealed record OrderItemRow(long ProductId, long UnitPrice, double Quantity);
    /// <summary>
    /// Per-product salary amounts for the four roles, plus whether the item's price is excluded
    /// from the percentage base.
    /// </summary>
    private sealed record ProductSalaryRow(long Driver, long Brigade, long Sanitary, long Worker, bool ExcludeFromPercent);
}
