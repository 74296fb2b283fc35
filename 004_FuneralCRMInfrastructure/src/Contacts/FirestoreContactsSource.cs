using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Contacts;
using FuneralCRM.Domain.Contacts;
using FuneralCRM.Infrastructure.Authentication;
using FuneralCRM.Infrastructure.Firestore;

namespace FuneralCRM.Infrastructure.Contacts;

/// <summary>
/// Contact cards (the organisation's contacts collection, one document per subject) — the only
/// documents that hold real phone numbers. A subject without a card reads as a card with no phone.
/// </summary>
public sealed class FirestoreContactsSource(HttpClient httpClient, FirestoreProfileOptions options) : IContactsSource
{
    public bool CanSeePhones(AuthSession session) => ContactsAccess.CanSeePhones(session);

    public async Task<ContactCard> ReadAsync(AuthSession session, string subjectType, string subjectId, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        var document = await FirestoreRest.GetAsync(httpClient,
            options.Paths.DocumentUrl(ContactCardRules.ContactsCollection, ContactCardRules.DocId(subjectType, subjectId)), session.IdToken, cancellationToken).ConfigureAwait(false);
        return document is null ? Empty(subjectType, subjectId) : ToCard(document, subjectType, subjectId);
    }

    /// <summary>The cards of many subjects in one batch read, keyed by subject id.</summary>
    public async Task<IReadOnlyDictionary<string, ContactCard>> ReadManyAsync(
        AuthSession session, string subjectType, IReadOnlyCollection<string> subjectIds, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        var byName = subjectIds.Distinct(StringComparer.Ordinal).ToDictionary(
            id => options.Paths.DocumentName(ContactCardRules.ContactsCollection, ContactCardRules.DocId(subjectType, id)), id => id, StringComparer.Ordinal);
        var cards = new Dictionary<string, ContactCard>(StringComparer.Ordinal);
        if (byName.Count == 0) return cards;
        using var request = new HttpRequestMessage(HttpMethod.Post, options.Paths.DocumentsRoot + ":batchGet")
        {
            Content = JsonContent.Create(new { documents = byName.Keys.ToArray() }),
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.IdToken);
        using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        using var json = JsonDocument.Parse(await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false));
        foreach (var item in json.RootElement.EnumerateArray())
        {
            if (!item.TryGetProperty("found", out var found) || !found.TryGetProperty("name", out var name)
                || !byName.TryGetValue(name.GetString() ?? string.Empty, out var subjectId) || FirestoreDocument.From(found) is not { } document) continue;
            cards[subjectId] = ToCard(document, subjectType, subjectId);
        }
        return cards;
    }

    private static ContactCard ToCard(FirestoreDocument document, string subjectType, string subjectId)
        => document.IsDeleted
            ? Empty(subjectType, subjectId) with { Deleted = true }
            : new ContactCard(subjectType, subjectId, document.String("phone"), document.String("phoneKey"), document.Strings("altPhones"));

    private static ContactCard Empty(string subjectType, string subjectId) => new(subjectType, subjectId, null, null, []);
}
