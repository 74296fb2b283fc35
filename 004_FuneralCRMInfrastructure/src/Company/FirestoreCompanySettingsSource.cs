/*
 * Reads and writes company contact details, review-request settings and per-district review links
 * through the Firestore REST API. Every request carries the session's ID token as a bearer header.
 * Load methods fetch through ReadAsync or ListAsync, wrap the JSON in FirestoreDocument, and fall
 * back to defaults when a document or field is absent. Save methods build a field dictionary for
 * PatchAsync, which writes only those fields under an update mask and encodes each value through
 * Value. Timestamps come from the injected TimeProvider when one is given, otherwise from the
 * system clock.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Company;
using FuneralCRM.Domain.Company;
using FuneralCRM.Infrastructure.Authentication;
using FuneralCRM.Infrastructure.Firestore;

namespace FuneralCRM.Infrastructure.Company;

/// <summary>
/// One instance serves three source interfaces, all sharing the same HttpClient and path options.
/// </summary>
public sealed class FirestoreCompanySettingsSource(
    HttpClient httpClient,
    FirestoreProfileOptions options,
    TimeProvider? timeProvider = null)
    : ICompanySettingsSource, ICompanyContactsSource, IReviewLinksSource
{
    public async Task<CompanyContacts> LoadAsync(AuthSession session, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        var document = await ReadAsync("settings/company_contacts", session, cancellationToken).ConfigureAwait(false);
        // A missing document or an empty name yields the fixed default name. Phones default to an
        // empty list. The card flag is true unless the stored value is explicitly false, so a
        // missing document or field still enables it.
        return new CompanyContacts(
            document?.String("companyName") is { Length: > 0 } companyName
                ? companyName
                : "Похоронное бюро «Образец»",
            document?.Strings("phones") ?? [],
            document?.String("address"),
            document?.Boolean("cardEnabled") != false);
    }

    public Task SaveAsync(AuthSession session, CompanyContacts contacts, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(contacts);
        // Only these five keys go into the update mask, so other fields in the stored document are
        // left as they are. A null address is sent as nullValue, which clears the stored field.
        return PatchAsync(
            "settings/company_contacts",
            new Dictionary<string, object?>
            {
                ["companyName"] = contacts.CompanyName.Trim(),
                ["phones"] = contacts.Phones,
                ["address"] = contacts.Address?.Trim(),
                ["cardEnabled"] = contacts.CardEnabled,
                ["updatedAt"] = timeProvider?.GetUtcNow() ?? TimeProvider.System.GetUtcNow()
            },
            session,
            cancellationToken);
    }

    public async Task<ReviewRequestConfig> LoadConfigAsync(AuthSession session, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        var document = await ReadAsync("app_config/reviewRequest", session, cancellationToken).ConfigureAwait(false);
        // Both flags default to false when the document or field is missing. An empty or missing
        // template is replaced by the default text, which contains a {links} placeholder.
        return new ReviewRequestConfig(
            document?.Boolean("enabled") ?? false,
            document?.Boolean("providerConfigured") ?? false,
            document?.String("messageTemplate") is { Length: > 0 } template
                ? template
                : "Здравствуйте! Спасибо, что доверили нам организацию похорон. Будем благодарны, если оставите отзыв о нашей работе:\n{links}");
    }

    public async Task<IReadOnlyList<ReviewLinks>> LoadLinksAsync(AuthSession session, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        // The ID token is passed directly because ListAsync takes a token rather than a session.
        var documents = await ListAsync("review_links", session.IdToken, cancellationToken).ConfigureAwait(false);
        // The document id doubles as the slug and as the district fallback when the district field
        // is missing.
        return [.. documents.Select(document => new ReviewLinks(
            document.Id,
            document.String("district") ?? document.Id,
            document.String("yandex"),
            document.String("google"),
            document.String("site"),
            document.String("pageUrl")))];
    }

    public Task SaveConfigAsync(AuthSession session, ReviewRequestConfig config, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(config);
        // providerConfigured is read by LoadConfigAsync but is not in this mask, so a save never
        // changes the stored value.
        return PatchAsync(
            "app_config/reviewRequest",
            new Dictionary<string, object?>
            {
                ["enabled"] = config.Enabled,
                ["messageTemplate"] = config.MessageTemplate
            },
            session,
            cancellationToken);
    }

    public Task SaveLinksAsync(AuthSession session, ReviewLinks links, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(links);
        // The slug becomes the document id, so saving with a new slug creates a new link document
        // instead of renaming one.
        return PatchAsync(
            "review_links/" + links.Slug,
            new Dictionary<string, object?>
            {
                ["district"] = links.District,
                ["yandex"] = links.Yandex?.Trim(),
                ["google"] = links.Google?.Trim(),
                ["site"] = links.Site?.Trim(),
                ["pageUrl"] = links.PageUrl?.Trim(),
                ["updatedAt"] = timeProvider?.GetUtcNow() ?? TimeProvider.System.GetUtcNow()
            },
            session,
            cancellationToken);
    }

    private async Task<FirestoreDocument?> ReadAsync(string path, AuthSession session, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, options.Paths.PathUrl(path));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.IdToken);
        using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // A missing document is reported as null so the callers apply their defaults. Any other
        // error status throws at EnsureSuccessStatusCode.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(
            await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false));
        return FirestoreDocument.From(document.RootElement);
    }

    private async Task<IReadOnlyList<FirestoreDocument>> ListAsync(
        string collection,
        string token,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(
            HttpMethod.Get,
            $"{options.Paths.CollectionUrl(collection)}?pageSize=300");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(
            await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false));
        var documents = new List<FirestoreDocument>();
        // An empty collection can come back without a documents property, which leaves the result
        // as an empty list.
        if (document.RootElement.TryGetProperty("documents", out var items))
        {
            foreach (var item in items.EnumerateArray())
            {
                // Entries for which From returns null are skipped rather than added.
                if (FirestoreDocument.From(item) is { } value)
                {
                    documents.Add(value);
                }
            }
        }

        return documents;
    }

    private async Task PatchAsync(
        string path,
        IReadOnlyDictionary<string, object?> fields,
        AuthSession session,
        CancellationToken cancellationToken)
    {
        // Builds one query parameter per key. For example, keys enabled and messageTemplate give
        // "&updateMask.fieldPaths=enabled&updateMask.fieldPaths=messageTemplate", and the leading
        // ampersand is trimmed on the next line.
        var mask = string.Concat(fields.Keys.Select(field => $"&updateMask.fieldPaths={Uri.EscapeDataString(field)}"));
        using var request = new HttpRequestMessage(HttpMethod.Patch, options.Paths.PathUrl(path) + "?" + mask.TrimStart('&'));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.IdToken);
        // The body wraps each value in Firestore's typed value object under a top-level fields
        // property.
        request.Content = JsonContent.Create(new
        {
            fields = fields.ToDictionary(pair => pair.Key, pair => Value(pair.Value))
        });
        using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
    }

    private static object Value(object? value)
    {
        // Case order matters. A string is not an IReadOnlyList<string>, so it reaches the default
        // stringValue branch. Only long maps to integerValue; an int or any other type falls
        // through to its ToString text. Timestamps are converted to UTC and formatted to whole
        // seconds with a Z suffix.
        return value switch
        {
            null => new { nullValue = (string?)null },
            bool boolean => new { booleanValue = boolean },
            DateTimeOffset timestamp => new { timestampValue = timestamp.UtcDateTime.ToString(
                "yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture) },
            long integer => new { integerValue = integer.ToString(System.Globalization.CultureInfo.InvariantCulture) },
            IReadOnlyList<string> array => new { arrayValue = new { values = array.Select(item => new { stringValue = item }).ToArray() } },
            _ => new { stringValue = value.ToString() ?? string.Empty }
        };
    }
}
