/*
 * Fetches every page of the order_requests collection over the Firestore REST API, drops documents
 * flagged deleted, and maps the rest to OrderRequestRecord values in a snapshot stamped with the
 * current time. DownloadAsync drives the flow: ListAsync pages through the collection with the
 * session's id token. When the session may see phones and a contacts source was supplied, the
 * request ids are then read in one batch as contact cards. ToRequest merges each card with the
 * document's own phone fields through ContactCardRules and fills defaults for missing values.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Contacts;
using FuneralCRM.Application.Dispatch;
using FuneralCRM.Domain.Contacts;
using FuneralCRM.Domain.Dispatch;
using FuneralCRM.Infrastructure.Authentication;
using FuneralCRM.Infrastructure.Firestore;

namespace FuneralCRM.Infrastructure.Dispatch;

/// <summary>
/// Downloads the tenant's order requests and overlays the credential-scoped contact projection
/// for their phone numbers.
/// </summary>
public sealed class FirestoreRequestsSource : IRequestsRemoteSource
{
    private readonly HttpClient httpClient;
    private readonly FirestoreProfileOptions options;
    private readonly IContactsSource? contactsSource;
    private readonly TimeProvider _timeProvider;

    public FirestoreRequestsSource(HttpClient httpClient, FirestoreProfileOptions options,
        TimeProvider? timeProvider = null, IContactsSource? contacts = null)
    {
        this.httpClient = httpClient;
        this.options = options;
        contactsSource = contacts;
        // Without an injected TimeProvider the system clock stamps the snapshot.
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public async Task<RequestsSnapshot> DownloadAsync(AuthSession session, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        var live = (await ListAsync("order_requests", session.IdToken, cancellationToken).ConfigureAwait(false))
            .Where(document => !document.IsDeleted).ToArray();
        var canSeePhone = ContactsAccess.CanSeePhones(session);
        IReadOnlyDictionary<string, ContactCard>? cards = null;
        if (canSeePhone && contactsSource is not null)
        {
            // Each id comes from the numeric "id" field, falling back to the document name parsed
            // as a long; documents with neither yield no id. Invariant formatting keeps these keys
            // identical to the lookup key built in ToRequest.
            var requestIds = live.Select(document => document.Long("id")
                    ?? FirestoreDocument.ParseLong(document.Id))
                .OfType<long>()
                .Select(id => id.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            // When no live document has an id, the contacts source is not called and cards stays
            // null.
            if (requestIds.Length > 0)
            {
                cards = await contactsSource.ReadManyAsync(session, "request", requestIds, cancellationToken)
                    .ConfigureAwait(false);
            }
        }
        // ToRequest returns null for documents without an id, and OfType removes them from the
        // snapshot.
        return new RequestsSnapshot(live.Select(document => ToRequest(document, canSeePhone, cards))
            .OfType<OrderRequestRecord>().ToArray(), _timeProvider.GetUtcNow());
    }

    private static OrderRequestRecord? ToRequest(
        FirestoreDocument document,
        bool canSeePhone,
        IReadOnlyDictionary<string, ContactCard>? cards)
    {
        var id = document.Long("id") ?? FirestoreDocument.ParseLong(document.Id);
        if (id is null) return null;
        // A null dictionary or a missing key gives a null card, leaving Resolve to work from the
        // document's phoneMasked, hasPhone and clientPhone/phone fields.
        var card = cards?.GetValueOrDefault(id.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        var phone = ContactCardRules.Resolve(
            canSeePhone,
            card,
            document.String("phoneMasked"),
            document.Boolean("hasPhone"),
            document.FirstString("clientPhone", "phone"));
        // A blank status becomes "NEW", an orderId of zero or below becomes null, and missing
        // createdAt or updatedAt fall back to the Unix epoch rather than null.
        return new OrderRequestRecord(
            id.Value,
            document.FirstString("clientName", "name"),
            phone.Phone,
            document.String("address"),
            document.String("source"),
            document.FirstString("note", "comment"),
            document.FirstString("status") is { Length: > 0 } status ? status : "NEW",
            document.Long("orderId") is > 0 ? document.Long("orderId") : null,
            document.String("assignedToId"),
            document.String("assignedToName"),
            document.String("assignedById"),
            document.String("assignedByName"),
            document.String("assignmentStatus"),
            document.String("assignmentComment"),
            document.Timestamp("assignmentUpdatedAt"),
            document.String("cancelReason"),
            document.Timestamp("createdAt") ?? DateTimeOffset.UnixEpoch,
            document.Timestamp("updatedAt") ?? DateTimeOffset.UnixEpoch,
            phone.PhoneMasked);
    }

    private async Task<IReadOnlyList<FirestoreDocument>> ListAsync(
        string collection,
        string token,
        CancellationToken cancellationToken)
    {
        var documents = new List<FirestoreDocument>();
        string? nextPageToken = null;
        // Each request asks for up to 1000 documents, and the loop repeats while the response
        // carries a non-blank nextPageToken; for example, 2500 documents take three requests.
        do
        {
            var url = options.Paths.CollectionUrl(collection) + "?pageSize=1000" +
                (nextPageToken is null ? string.Empty :
                    "&pageToken=" + Uri.EscapeDataString(nextPageToken));
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // A non-success status throws here, and the pages already collected are discarded with
            // the exception.
            response.EnsureSuccessStatusCode();
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            using var payload = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
            if (payload.RootElement.TryGetProperty("documents", out var values))
            {
                foreach (var value in values.EnumerateArray())
                {
                    // Array entries without a "fields" object make From return null and are
                    // skipped.
                    if (FirestoreDocument.From(value) is { } document) documents.Add(document);
                }
            }
            nextPageToken = payload.RootElement.TryGetProperty("nextPageToken", out var token2) ? token2.GetString() : null;
        } while (!string.IsNullOrWhiteSpace(nextPageToken));
        return documents;
    }
}
