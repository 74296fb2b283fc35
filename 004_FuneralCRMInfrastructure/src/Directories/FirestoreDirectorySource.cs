/*
 * Downloads the full client and deceased collections from Firestore for one session and builds a
 * DirectorySnapshot from them. Both collections are listed concurrently through ListAsync, which
 * applies a field mask and follows page tokens. Documents flagged as deleted are dropped. When the
 * session may see phones and a contacts source was supplied, contact cards are fetched for every
 * live client id and passed to ToClient. Rows without a usable id or name are discarded, and the
 * snapshot is stamped with the current UTC time from the injected TimeProvider.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Net;
using System.Text.Json;
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Contacts;
using FuneralCRM.Application.Directories;
using FuneralCRM.Domain.Contacts;
using FuneralCRM.Domain.Directories;
using FuneralCRM.Infrastructure.Authentication;
using FuneralCRM.Infrastructure.Firestore;
namespace FuneralCRM.Infrastructure.Directories;

/// <summary>Full-collection Firestore reader for client and deceased directories.</summary>
public sealed class FirestoreDirectorySource : IDirectoryRemoteSource
{
    /// <summary>
    /// Sent as mask.fieldPaths values, so Firestore returns only these fields for each client
    /// document.
    /// </summary>
    private static readonly string[] ClientFields =
    [
        "id",
        "fullName",
        "phone",
        "phoneMasked",
        "hasPhone",
        "address",
        "note",
        "createdAt",
        "updatedAt",
        "deleted"
    ];
    /// <summary>
    /// Field mask for deceased documents, used in the same way as ClientFields.
    /// </summary>
    private static readonly string[] DeceasedFields =
    [
        "id",
        "clientId",
        "fullName",
        "birthDate",
        "deathDate",
        "religion",
        "ritualNotes",
        "notes",
        "createdAt",
        "updatedAt",
        "deleted"
    ];

    private HttpClient _httpClient;
    private FirestoreProfileOptions _options;
    /// <summary>
    /// Defaults to the system clock when none is passed; only the snapshot timestamp depends on it.
    /// </summary>
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Optional contacts source; when it is null, no contact cards are fetched.
    /// </summary>
    private IContactsSource? _contacts;
#pragma warning disable CA1062
    public FirestoreDirectorySource(HttpClient httpClient, FirestoreProfileOptions options, TimeProvider? timeProvider = null, IContactsSource? contacts = null)
    {
        _httpClient = httpClient;
        _options = options;
        _contacts = contacts;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public async Task<DirectorySnapshot> DownloadAsync(AuthSession session, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        // Both list tasks are started before either is awaited, so the two collection downloads
        // overlap.
        Task<IReadOnlyList<FirestoreDocument>> clientsTask = ListAsync("clients", ClientFields, session.IdToken, cancellationToken);
        Task<IReadOnlyList<FirestoreDocument>> deceasedTask = ListAsync("deceased", DeceasedFields, session.IdToken, cancellationToken);
        IReadOnlyList<FirestoreDocument> clients = await clientsTask.ConfigureAwait(false);
        IReadOnlyList<FirestoreDocument> deceased = await deceasedTask.ConfigureAwait(false);

        FirestoreDocument[] live = clients.Where(document => !document.IsDeleted).ToArray();
        bool canSeePhone = ContactsAccess.CanSeePhones(session);
        IReadOnlyDictionary<string, ContactCard>? cards = null;
        if (canSeePhone && _contacts is not null)
        {
            // Keys are built with the same id fallback and invariant formatting that ToClient uses
            // for its lookup, so cards match their clients. Ids that cannot be parsed are dropped
            // by OfType.
            string[] ids = live
                .Select(document => document.Long("id") ?? FirestoreDocument.ParseLong(document.Id))
                .OfType<long>()
                .Select(id => id.ToString(CultureInfo.InvariantCulture))
                .ToArray();
            // With no ids, no contacts call is made and cards stays null.
            if (ids.Length > 0)
            {
                cards = await _contacts.ReadManyAsync(session, "client", ids, cancellationToken).ConfigureAwait(false);
            }
        }

        List<ClientRecord?> clientMapped = [.. live.Select(document => ToClient(document, canSeePhone, cards))];
        ClientRecord[] clientsRows = [.. clientMapped.OfType<ClientRecord>()];
        List<DeceasedRecord?> deceasedMapped = [.. deceased.Where(document => !document.IsDeleted).Select(ToDeceased)];
        DeceasedRecord[] deceasedRows = [.. deceasedMapped.OfType<DeceasedRecord>()];
        return new DirectorySnapshot(clientsRows, deceasedRows, _timeProvider.GetUtcNow());
    }

    private static ClientRecord? ToClient(FirestoreDocument document, bool canSeePhone, IReadOnlyDictionary<string, ContactCard>? cards)
    {
        long? id = document.Long("id") ?? FirestoreDocument.ParseLong(document.Id);
        string? name = document.FirstString("fullName", "name", "clientName");
        if (id is null || string.IsNullOrWhiteSpace(name)) return null;
        // A missing card or a null cards dictionary both give a null card to
        // ContactCardRules.Resolve, which decides the final phone and masked phone.
        ContactCard? card = cards?.GetValueOrDefault(id.Value.ToString(CultureInfo.InvariantCulture));
        ResolvedPhone phone = ContactCardRules.Resolve(canSeePhone, card, document.String("phoneMasked"), document.Boolean("hasPhone"), document.FirstString("phone", "clientPhone"));
        return new ClientRecord(
            id.Value,
            name.Trim(),
            phone.Phone,
            document.String("address"),
            document.FirstString("note", "notes"),
            document.Timestamp("createdAt") ?? DateTimeOffset.UnixEpoch,
            document.Timestamp("updatedAt") ?? DateTimeOffset.UnixEpoch,
            PhoneMasked: phone.PhoneMasked);
    }

    private static DeceasedRecord? ToDeceased(FirestoreDocument document)
    {
        long? id = document.Long("id") ?? FirestoreDocument.ParseLong(document.Id);
        string? name = document.FirstString("fullName", "name", "deceasedName");
        if (id is null || string.IsNullOrWhiteSpace(name)) return null;
        long? client = document.Long("clientId");
        return new DeceasedRecord(
            id.Value,
            name.Trim(),
            client is > 0 ? document.Long("clientId") : null,
            document.Timestamp("birthDate"),
            document.Timestamp("deathDate"),
            document.String("religion"),
            document.String("ritualNotes"),
            document.String("notes"),
            document.Timestamp("createdAt") ?? DateTimeOffset.UnixEpoch,
            document.Timestamp("updatedAt") ?? DateTimeOffset.UnixEpoch);
    }

    private async Task<IReadOnlyList<FirestoreDocument>> ListAsync(string collection, string[] fieldPaths, string token, CancellationToken cancellationToken)
    {
        // Worked example: the paths id and fullName give
        // "&mask.fieldPaths=id&mask.fieldPaths=fullName". The pieces begin with "&" because the
        // URL already starts its query with "?pageSize=1000".
        string fields = string.Concat(fieldPaths.Select(field => "&mask.fieldPaths=" + Uri.EscapeDataString(field)));
        List<FirestoreDocument> documents = [];
        string? pageToken = null;
        do
        {
            string url = _options.Paths.CollectionUrl(collection) + "?pageSize=1000" + fields + (pageToken is null ? string.Empty : "&pageToken=" + Uri.EscapeDataString(pageToken));
            using HttpRequestMessage request = new(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using HttpResponseMessage response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            using JsonDocument json = JsonDocument.Parse(await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false));
            // A page without a documents property adds nothing, but its nextPageToken is still
            // checked.
            if (json.RootElement.TryGetProperty("documents", out JsonElement rows))
            {
                foreach (JsonElement row in rows.EnumerateArray())
                {
                    // Documents that FirestoreDocument.From cannot parse are skipped.
                    FirestoreDocument? parsed = FirestoreDocument.From(row);
                    if (parsed is not null) documents.Add(parsed);
                }
            }
            // The loop ends when the token is absent, null or blank. Each later page reuses the
            // same mask and page size.
            pageToken = json.RootElement.TryGetProperty("nextPageToken", out JsonElement next) ? next.GetString() : null;
        } while (!string.IsNullOrWhiteSpace(pageToken));
        return documents;
    }
}
