/*
 * Fetches one order and its child collections from Firestore over REST and maps them into an
 * OrderDetailsSnapshot, applying the caller's phone and financial visibility. DownloadAsync drives
 * the whole flow. DocumentAsync reads single documents by path, and QueryAsync runs one orderId
 * equality query per child collection. The static To* mappers turn each FirestoreDocument into a
 * record and drop deleted or unidentifiable entries. Phone values pass through
 * ContactCardRules.Resolve together with contact cards from the optional contacts source, which is
 * consulted only when phone access is granted. Every request carries the session's ID token as a
 * bearer header.
 */
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Orders;
using FuneralCRM.Domain.Contacts;
using FuneralCRM.Domain.Orders;
using FuneralCRM.Domain.Security;
using FuneralCRM.Infrastructure.Authentication;
using FuneralCRM.Infrastructure.Firestore;

namespace FuneralCRM.Infrastructure.Orders;

/// <summary>
/// Загружает одну карточку заказа и её дочерние коллекции прямым Firestore-запросом.
/// Ничего не пишет в локальную базу; видимость телефонов и финансов определяется
/// правами текущего пользователя.
/// </summary>
public sealed class FirestoreOrderDetailsSource : IOrderDetailsRemoteSource
{
    private readonly HttpClient httpClient;
    private readonly FirestoreProfileOptions options;
    /// <summary>
    /// Optional source of contact cards. When it is null, no cards are loaded and phones are
    /// resolved only from the Firestore fields.
    /// </summary>
    private readonly FuneralCRM.Application.Contacts.IContactsSource? contacts;
    /// <summary>
    /// Only used to stamp the snapshot with the moment it was built. It can be replaced through the
    /// constructor to pin that value.
    /// </summary>
    private readonly TimeProvider _timeProvider;

    public FirestoreOrderDetailsSource(
        HttpClient httpClient,
        FirestoreProfileOptions options,
        TimeProvider? timeProvider = null,
        FuneralCRM.Application.Contacts.IContactsSource? contacts = null)
    {
        this.httpClient = httpClient;
        this.options = options;
        this.contacts = contacts;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public async Task<OrderDetailsSnapshot?> DownloadAsync(AuthSession session, long orderId, CancellationToken cancellationToken)
    {
        // A 404 from DocumentAsync and a soft-deleted order both end here with null, so callers
        // cannot tell them apart. In either case no child collection is queried.
        var order = await DocumentAsync($"orders/{orderId}", session.IdToken, cancellationToken).ConfigureAwait(false);
        if (order is null || order.IsDeleted)
        {
            return null;
        }

        // The four child queries and two permission reads run one after another, each as its own
        // HTTP round trip. A non-success response from any of them throws, and the whole download
        // is discarded.
        var items = await QueryAsync("order_items", orderId, session.IdToken, cancellationToken).ConfigureAwait(false);
        var payments = await QueryAsync("payments", orderId, session.IdToken, cancellationToken).ConfigureAwait(false);
        var contacts = await QueryAsync("order_contacts", orderId, session.IdToken, cancellationToken).ConfigureAwait(false);
        var assignments = await QueryAsync("order_assignments", orderId, session.IdToken, cancellationToken).ConfigureAwait(false);
        // Permission documents are keyed by user id. A missing document (404 gives null) or a
        // missing or false field counts as not granted, because of the == true comparison.
        var phonePermissionDocument = await DocumentAsync($"phone_permissions/{session.UserId}", session.IdToken, cancellationToken).ConfigureAwait(false);
        var financialPermissionDocument = await DocumentAsync($"financial_permissions/{session.UserId}", session.IdToken, cancellationToken).ConfigureAwait(false);
        var permissions = new PermissionGrants(
            phonePermissionDocument?.Boolean("canSeeClientPhone") == true,
            financialPermissionDocument?.Boolean("canSeeFinancials") == true);
        // Phone visibility also takes the session's own Perms into account, while financial
        // visibility depends only on role and the Firestore grant.
        var canSeePhone = AccessPolicy.CanSeePhone(session.Role, permissions, session.Perms);
        var canSeeFinancials = AccessPolicy.CanSeeFinancials(session.Role, permissions);
        ContactCard? card = null;
        IReadOnlyDictionary<string, ContactCard>? contactCards = null;
        // Inside this method, the local contacts list of order_contacts documents shadows the
        // field, hence the explicit this.contacts for the card source.
        if (canSeePhone && this.contacts is not null)
        {
            card = await this.contacts.ReadAsync(session, "order", orderId.ToString(CultureInfo.InvariantCulture), cancellationToken)
                .ConfigureAwait(false);
            // Ids are derived the same way ToContact derives them: the "id" field first, otherwise
            // the document id parsed as long. Documents yielding neither are dropped by
            // OfType<long>. Invariant formatting keeps the keys identical to the lookup key in
            // ToContact. Deleted contact documents are still included here and are only filtered
            // out later.
            var contactIds = contacts
                .Select(candidate => candidate.Long("id") ?? FirestoreDocument.ParseLong(candidate.Id))
                .OfType<long>()
                .Select(id => id.ToString(CultureInfo.InvariantCulture))
                .ToArray();
            // ReadManyAsync is skipped when no contact has a usable id, so contactCards stays null
            // and every contact resolves without a card.
            if (contactIds.Length > 0)
            {
                contactCards = await this.contacts.ReadManyAsync(session, "order_contact", contactIds, cancellationToken)
                    .ConfigureAwait(false);
            }
        }

        // Each mapper returns null for rows it rejects, OfType removes those nulls, and ordering
        // is left to OrderDetailsProjection. Financial fields are mapped unchanged;
        // canSeeFinancials is only carried along in the snapshot.
        return new OrderDetailsSnapshot(
            ToOrder(order, orderId, canSeePhone, card),
            OrderDetailsProjection.OrderedItems(items.Select(ToItem).OfType<OrderItemRecord>()),
            OrderDetailsProjection.OrderedPayments(payments.Select(ToPayment).OfType<OrderPaymentRecord>()),
            OrderDetailsProjection.OrderedContacts(contacts.Select(candidate => ToContact(candidate, canSeePhone, contactCards)).OfType<OrderContactRecord>()),
            OrderDetailsProjection.OrderedAssignments(assignments.Select(ToAssignment).OfType<OrderAssignmentRecord>()),
            canSeePhone,
            canSeeFinancials,
            _timeProvider.GetUtcNow());
    }

    /// <summary>
    /// Builds the plain record, then replaces its raw clientPhone with the phone and masked phone
    /// chosen by ContactCardRules.Resolve. Resolve weighs visibility, the contact card,
    /// phoneMasked, hasPhone and clientPhone.
    /// </summary>
    private static OrderRecord ToOrder(
        FirestoreDocument document,
        long orderId,
        bool canSeePhone,
        ContactCard? card)
    {
        var resolved = ContactCardRules.Resolve(
            canSeePhone,
            card,
            document.String("phoneMasked"),
            document.Boolean("hasPhone"),
            document.String("clientPhone"));
        return ToOrder(document, orderId) with
        {
            ClientPhone = resolved.Phone,
            ClientPhoneMasked = resolved.PhoneMasked
        };
    }

    /// <summary>
    /// Copies fields one to one, with these fallbacks: the id falls back to the requested orderId,
    /// money fields to 0, and createdAt to DateTimeOffset.MinValue. Every other missing field stays
    /// null. For example, a document without priestRequired but with a non-blank priestName yields
    /// PriestRequired = true.
    /// </summary>
    private static OrderRecord ToOrder(FirestoreDocument document, long orderId) =>
        new(
            document.Long("id") ?? orderId,
            document.String("clientName"),
            document.String("clientPhone"),
            document.String("address"),
            document.String("comment"),
            document.Long("totalPrice") ?? 0,
            document.String("status"),
            document.Timestamp("createdAt") ?? DateTimeOffset.MinValue,
            document.Timestamp("updatedAt"),
            document.String("createdBy"),
            document.String("createdByName"),
            document.String("deceasedName"),
            document.Timestamp("deceasedBirth"),
            document.Timestamp("deceasedDeath"),
            document.String("cemetery"),
            document.String("gravePlot"),
            document.String("graveRow"),
            document.String("gravePlace"),
            document.Double("graveLat"),
            document.Double("graveLon"),
            document.String("clientPassportSeries"),
            document.String("clientPassportNumber"),
            document.String("clientPassportIssuedBy"),
            document.Boolean("agentVisit"),
            document.String("benefitHandling"),
            document.Long("prepaidAmount") ?? 0,
            document.Long("additionalExpenses") ?? 0,
            document.Timestamp("farewellAt"),
            document.Timestamp("burialAt"),
            document.String("apartment"),
            document.String("priestName"),
            document.Boolean("priestRequired") ?? !string.IsNullOrWhiteSpace(document.String("priestName")),
            document.String("wishes"),
            document.String("farewellAddress"),
            document.String("morgue"),
            document.String("coffinSizeText"),
            document.String("guideName"),
            document.String("guidePhone"),
            document.String("pickupAddress"),
            document.String("routeText"),
            document.String("orderType"),
            document.String("graveType"),
            document.Boolean("hallNeeded"),
            document.String("hallName"),
            document.Timestamp("hallTime"),
            document.Timestamp("crematoriumTime"),
            document.Timestamp("crematoriumTimeEnd"),
            document.Timestamp("completedAt"),
            document.String("clientSignatureUrl"));

    /// <summary>
    /// Returns null for deleted items or when either id cannot be determined. The id may come from
    /// the document name, so a document named "42" with no id field gets id 42, but orderId has no
    /// such fallback. coverUrl wins over coverUri, and a missing qty becomes 0.
    /// </summary>
    private static OrderItemRecord? ToItem(FirestoreDocument document)
    {
        if (document.IsDeleted)
        {
            return null;
        }

        var id = document.Long("id") ?? FirestoreDocument.ParseLong(document.Id);
        var orderId = document.Long("orderId");
        if (id is null || orderId is null)
        {
            return null;
        }

        return new OrderItemRecord(
            id.Value,
            orderId.Value,
            document.Long("productId") ?? 0,
            document.String("name") ?? string.Empty,
            document.Long("unitPrice") ?? 0,
            document.Long("unitCost") ?? 0,
            document.Double("qty") ?? 0,
            document.String("unit"),
            document.String("coverUrl") ?? document.String("coverUri"),
            document.String("note"));
    }

    /// <summary>
    /// Follows the same rejection rules as ToItem. A missing amount becomes 0, a missing type
    /// becomes an empty string, and a missing createdAt becomes DateTimeOffset.MinValue.
    /// </summary>
    private static OrderPaymentRecord? ToPayment(FirestoreDocument document)
    {
        if (document.IsDeleted)
        {
            return null;
        }

        var id = document.Long("id") ?? FirestoreDocument.ParseLong(document.Id);
        var orderId = document.Long("orderId");
        if (id is null || orderId is null)
        {
            return null;
        }

        return new OrderPaymentRecord(
            id.Value,
            orderId.Value,
            document.Long("amount") ?? 0,
            document.String("type") ?? string.Empty,
            document.String("note"),
            document.Timestamp("createdAt") ?? DateTimeOffset.MinValue);
    }

    /// <summary>
    /// Rejects deleted or unidentifiable contacts like the other mappers. The card lookup uses the
    /// same invariant id string DownloadAsync requested, and cards is null when phones are hidden
    /// or no card source exists. A missing relation becomes "OTHER".
    /// </summary>
    private static OrderContactRecord? ToContact(
        FirestoreDocument document,
        bool canSeePhone,
        IReadOnlyDictionary<string, ContactCard>? cards)
    {
        if (document.IsDeleted)
        {
            return null;
        }

        var id = document.Long("id") ?? FirestoreDocument.ParseLong(document.Id);
        var orderId = document.Long("orderId");
        if (id is null || orderId is null)
        {
            return null;
        }
        var card = cards?.GetValueOrDefault(id.Value.ToString(CultureInfo.InvariantCulture));
        var resolved = ContactCardRules.Resolve(canSeePhone, card, document.String("phoneMasked"), document.Boolean("hasPhone"), document.String("phone"));
        return new OrderContactRecord(
            id.Value,
            orderId.Value,
            document.String("name") ?? string.Empty,
            resolved.Phone,
            document.String("relation") ?? "OTHER",
            resolved.PhoneMasked);
    }

    /// <summary>
    /// Same rejection rules as ToItem. Missing text fields become empty strings, isLead defaults to
    /// false, status defaults to "PENDING" and calculatedAmount to 0. Schedule and confirmation
    /// times stay null.
    /// </summary>
    private static OrderAssignmentRecord? ToAssignment(FirestoreDocument document)
    {
        if (document.IsDeleted)
        {
            return null;
        }

        var id = document.Long("id") ?? FirestoreDocument.ParseLong(document.Id);
        var orderId = document.Long("orderId");
        if (id is null || orderId is null)
        {
            return null;
        }

        return new OrderAssignmentRecord(
            id.Value,
            orderId.Value,
            document.String("staffId") ?? string.Empty,
            document.String("staffName") ?? string.Empty,
            document.String("serviceType") ?? string.Empty,
            document.Timestamp("assignedAt") ?? DateTimeOffset.MinValue,
            document.Boolean("isLead") ?? false,
            document.String("status") ?? "PENDING",
            document.Long("calculatedAmount") ?? 0,
            document.Timestamp("scheduledStartAt"),
            document.Timestamp("scheduledEndAt"),
            document.Timestamp("confirmedAt"),
            document.Timestamp("completedAt"),
            document.String("notes"));
    }

    /// <summary>
    /// Posts a runQuery structured query selecting every document in the collection whose orderId
    /// equals the given value. No limit or ordering is requested, so every matching row is
    /// returned.
    /// </summary>
    private async Task<IReadOnlyList<FirestoreDocument>> QueryAsync(
        string collection,
        long orderId,
        string token,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, options.Paths.RunQueryUrl(collection))
        {
            Content = JsonContent.Create(new
            {
                structuredQuery = new
                {
                    from = new[] { new { collectionId = collection } },
                    where = new
                    {
                        // The Firestore REST encoding carries 64-bit integers as decimal strings,
                        // so the order id is formatted invariantly inside integerValue. A number
                        // stored in the field as a string would not match this filter.
                        fieldFilter = new
                        {
                            field = new { fieldPath = "orderId" },
                            op = "EQUAL",
                            value = new { integerValue = orderId.ToString(CultureInfo.InvariantCulture) }
                        }
                    }
                }
            })
        };
        // Each request carries the session's ID token as a bearer header.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // Unlike DocumentAsync, a 404 here is not treated as empty; it throws like any other
        // failure.
        response.EnsureSuccessStatusCode();
        using var document = System.Text.Json.JsonDocument.Parse(
            await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false));

        var documents = new List<FirestoreDocument>();
        // Any root other than an array is treated as having no results rather than as an error.
        if (document.RootElement.ValueKind != System.Text.Json.JsonValueKind.Array)
        {
            return documents;
        }

        foreach (var row in document.RootElement.EnumerateArray())
        {
            // runQuery can return rows without a document, for example a row carrying only
            // readTime when nothing matches. Such rows are skipped.
            if (!row.TryGetProperty("document", out var documentElement))
            {
                continue;
            }
            // FirestoreDocument.From may reject an element, and null results are left out of the
            // list.
            var item = FirestoreDocument.From(documentElement);
            if (item is not null)
            {
                documents.Add(item);
            }
        }

        return documents;
    }

    /// <summary>
    /// Reads a single document by path relative to the configured base URL. A 404 returns null so
    /// callers can treat the document as absent, and other non-success statuses throw. The response
    /// root is parsed directly as one Firestore document.
    /// </summary>
    private async Task<FirestoreDocument?> DocumentAsync(string path, string token, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, options.Paths.PathUrl(path));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }
        response.EnsureSuccessStatusCode();
        using var document = System.Text.Json.JsonDocument.Parse(
            await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false));
        return FirestoreDocument.From(document.RootElement);
    }
}
