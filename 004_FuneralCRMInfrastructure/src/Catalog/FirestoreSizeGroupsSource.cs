/*
 * Reads and writes the size-group and size-option catalogue in Firestore over REST, sending the
 * session's ID token as a bearer token with every request. A download lists both collections
 * concurrently and follows page tokens. It drops soft-deleted and malformed documents and sorts
 * groups by name. Saves and deletes are PATCH requests whose update mask names exactly the fields
 * sent, so other stored fields are left as they are; a delete only sets deleted to true and stamps
 * updatedAt. Group documents are keyed by the invariant-culture group id, and option documents by
 * SizeGroupRules.OptionId of group id and size name.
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

/// <summary>Signed-in Firestore access for the global size-group catalogue.</summary>
public sealed class FirestoreSizeGroupsSource : ISizeGroupsSource
{
    private readonly HttpClient _httpClient;
    private readonly FirestoreProfileOptions _options;
    private readonly TimeProvider _timeProvider;

    public FirestoreSizeGroupsSource(HttpClient httpClient, FirestoreProfileOptions options, TimeProvider? timeProvider = null)
    {
        _httpClient = httpClient;
        _options = options;
        // A supplied TimeProvider controls both the updatedAt stamps and the snapshot time;
        // without one the system clock is used.
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public async Task<SizeGroupsSnapshot> DownloadAsync(AuthSession session, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        // Both listings start before either is awaited, so the two collections download in
        // parallel; WhenAll rethrows if either fails.
        var groupsTask = ListAsync("size_groups", session.IdToken, cancellationToken);
        var optionsTask = ListAsync("size_options", session.IdToken, cancellationToken);
        await Task.WhenAll(groupsTask, optionsTask).ConfigureAwait(false);

        // Documents that ToGroup rejects come back as null and are removed by OfType. Sorting is
        // case-insensitive under the current culture, so the order can differ between locales.
        var groups = (await groupsTask).Where(document => !document.IsDeleted)
            .Select(ToGroup).OfType<SizeGroup>().OrderBy(group => group.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
        var options = (await optionsTask).Where(document => !document.IsDeleted)
            .Select(ToOption).OfType<SizeOption>().ToArray();
        // The snapshot is stamped when both downloads have finished, not when they started.
        return new SizeGroupsSnapshot(groups, options, _timeProvider.GetUtcNow());
    }

    public Task SaveGroupAsync(AuthSession session, SizeGroup group, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(group);
        // Writing deleted as false means saving a group under an id that was soft-deleted brings
        // it back.
        return PatchAsync("size_groups", group.Id.ToString(CultureInfo.InvariantCulture), new Dictionary<string, object?>
        {
            ["id"] = group.Id,
            ["name"] = group.Name,
            ["updatedAt"] = _timeProvider.GetUtcNow().ToUnixTimeMilliseconds(),
            ["deleted"] = false,
        }, session, cancellationToken);
    }

    public Task DeleteGroupAsync(AuthSession session, long groupId, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        // Only deleted and updatedAt are in the mask, so the stored id and name stay in the
        // document.
        return PatchAsync("size_groups", groupId.ToString(CultureInfo.InvariantCulture), new Dictionary<string, object?>
        {
            ["deleted"] = true,
            ["updatedAt"] = _timeProvider.GetUtcNow().ToUnixTimeMilliseconds(),
        }, session, cancellationToken);
    }

    public Task SaveOptionAsync(AuthSession session, SizeOption option, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(option);
        // The document id comes from SizeGroupRules.OptionId on group id and size name, the same
        // derivation DeleteOptionAsync uses.
        return PatchAsync("size_options", SizeGroupRules.OptionId(option.GroupId, option.SizeName), new Dictionary<string, object?>
        {
            ["groupId"] = option.GroupId,
            ["sizeName"] = option.SizeName,
            ["extraPriceCents"] = option.ExtraPriceCents,
            ["updatedAt"] = _timeProvider.GetUtcNow().ToUnixTimeMilliseconds(),
            ["deleted"] = false,
        }, session, cancellationToken);
    }

    public Task DeleteOptionAsync(AuthSession session, long groupId, string sizeName, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        return PatchAsync("size_options", SizeGroupRules.OptionId(groupId, sizeName), new Dictionary<string, object?>
        {
            ["deleted"] = true,
            ["updatedAt"] = _timeProvider.GetUtcNow().ToUnixTimeMilliseconds(),
        }, session, cancellationToken);
    }

    private static SizeGroup? ToGroup(FirestoreDocument document)
    {
        // The stored id field takes precedence; if it is absent, the value falls back to parsing
        // document.Id, so a group without an id field can still load.
        var id = document.Long("id") ?? FirestoreDocument.ParseLong(document.Id);
        var name = document.String("name");
        // A group with no usable id or with a blank name is dropped, and a missing updatedAt
        // becomes the Unix epoch.
        return id is not null && !string.IsNullOrWhiteSpace(name)
            ? new SizeGroup(id.Value, name, document.Timestamp("updatedAt") ?? DateTimeOffset.UnixEpoch)
            : null;
    }

    private static SizeOption? ToOption(FirestoreDocument document)
    {
        var groupId = document.Long("groupId");
        var sizeName = document.String("sizeName");
        // An option needs a group id and a non-blank size name; a missing extraPriceCents is
        // passed through as returned by Long.
        return groupId is not null && !string.IsNullOrWhiteSpace(sizeName)
            ? new SizeOption(groupId.Value, sizeName, document.Long("extraPriceCents"))
            : null;
    }

    private async Task<IReadOnlyList<FirestoreDocument>> ListAsync(string collection, string token, CancellationToken cancellationToken)
    {
        var documents = new List<FirestoreDocument>();
        string? pageToken = null;
        do
        {
            // Each page asks for up to 1000 documents. From the second page on, the server's
            // nextPageToken is escaped and appended.
            var url = _options.Paths.CollectionUrl(collection) + "?pageSize=1000" +
                (pageToken is null ? string.Empty : "&pageToken=" + Uri.EscapeDataString(pageToken));
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // A failing status on any page throws HttpRequestException, and documents gathered
            // from earlier pages are discarded.
            response.EnsureSuccessStatusCode();
            using var json = JsonDocument.Parse(await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false));
            // A page with no documents property, as for an empty collection, adds nothing, but its
            // nextPageToken is still read.
            if (json.RootElement.TryGetProperty("documents", out var items))
            {
                foreach (var item in items.EnumerateArray())
                {
                    // Entries that FirestoreDocument.From cannot map return null and are skipped.
                    var document = FirestoreDocument.From(item);
                    if (document is not null)
                    {
                        documents.Add(document);
                    }
                }
            }

            // The loop stops when the token is absent, null or blank.
            pageToken = json.RootElement.TryGetProperty("nextPageToken", out var next) ? next.GetString() : null;
        }
        while (!string.IsNullOrWhiteSpace(pageToken));

        return documents;
    }

    private async Task PatchAsync(
        string collection,
        string documentId,
        IReadOnlyDictionary<string, object?> fields,
        AuthSession session,
        CancellationToken cancellationToken)
    {
        // For the fields deleted and updatedAt this builds
        // "&updateMask.fieldPaths=deleted&updateMask.fieldPaths=updatedAt", and the next line
        // trims the leading ampersand. Only masked fields are changed.
        var mask = string.Concat(fields.Keys.Select(field => "&updateMask.fieldPaths=" + Uri.EscapeDataString(field)));
        var url = _options.Paths.DocumentUrl(collection, documentId) + "?" + mask.TrimStart('&');
        using var request = new HttpRequestMessage(HttpMethod.Patch, url)
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", session.IdToken) },
            Content = JsonContent.Create(new { fields = fields.ToDictionary(pair => pair.Key, pair => Value(pair.Value)) }),
        };
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// A long becomes integerValue as an invariant decimal string. Anything else, including an int,
    /// falls through to stringValue via ToString.
    /// </summary>
    private static object Value(object? value) => value switch
    {
        null => new { nullValue = (string?)null },
        bool flag => new { booleanValue = flag },
        long number => new { integerValue = number.ToString(CultureInfo.InvariantCulture) },
        _ => new { stringValue = value.ToString() ?? string.Empty },
    };
}
