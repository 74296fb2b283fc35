/*
 * Downloads the cemeteries collection from a Firestore REST endpoint and turns it into a
 * timestamped snapshot. DownloadAsync calls ListAsync, which pages through the collection using
 * the session's ID token as a bearer token and asks only for the fields in Fields. It then drops
 * documents marked deleted and converts the rest through ToCemetery, which discards any without a
 * usable id or name.
 */
using System.Text.Json;
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Cemeteries;
using FuneralCRM.Domain.Cemeteries;
using FuneralCRM.Infrastructure.Authentication;

namespace FuneralCRM.Infrastructure.Cemeteries;

public sealed class FirestoreCemeteriesSource(
    HttpClient httpClient,
    FirestoreProfileOptions options,
    TimeProvider? timeProvider = null) : ICemeteriesRemoteSource
{
    private HttpClient _httpClient = httpClient;
    private FirestoreProfileOptions _options = options;
    private readonly TimeProvider _timeProvider = timeProvider ?? TimeProvider.System;

    public async Task<CemeteriesSnapshot> DownloadAsync(AuthSession session, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        var documents = await ListAsync("cemeteries", session.IdToken, cancellationToken).ConfigureAwait(false);
        // OfType removes the nulls ToCemetery returns for unusable documents; the snapshot time is
        // read after every page has downloaded.
        return new CemeteriesSnapshot(documents.Where(document => !document.IsDeleted).Select(ToCemetery).OfType<CemeteryRecord>().ToArray(), _timeProvider.GetUtcNow());
    }

    private static CemeteryRecord? ToCemetery(Infrastructure.Firestore.FirestoreDocument document)
    {
        // The "id" field is preferred; without it the document's own Id is parsed as a number, and
        // if neither gives one the record is skipped.
        long? remoteId = document.Long("id") ?? Infrastructure.Firestore.FirestoreDocument.ParseLong(document.Id);
        if (remoteId is null) return null;
        var name = document.String("name"); if (string.IsNullOrWhiteSpace(name)) return null;
        // Missing timestamps fall back to the Unix epoch; the deleted flag is false because
        // deleted documents were filtered out earlier.
        return new CemeteryRecord(remoteId.Value, name, document.String("district"), document.String("address"), document.Double("lat"), document.Double("lon"),
            document.Timestamp("createdAt") ?? DateTimeOffset.UnixEpoch, document.Timestamp("updatedAt") ?? DateTimeOffset.UnixEpoch, false);
    }

    /// <summary>
    /// The server returns only these fields, so a field used by ToCemetery must also appear here.
    /// </summary>
    private static readonly string[] Fields = ["id", "name", "district", "address", "lat", "lon", "createdAt", "updatedAt", "deleted"];

    private async Task<IReadOnlyList<Infrastructure.Firestore.FirestoreDocument>> ListAsync(string collection, string token, CancellationToken cancellationToken)
    {
        // Produces "&mask.fieldPaths=id&mask.fieldPaths=name…", built once and reused for every
        // page.
        var mask = string.Concat(Fields.Select(static field => "&mask.fieldPaths=" + Uri.EscapeDataString(field)));
        var result = new List<Infrastructure.Firestore.FirestoreDocument>();
        string? page = null;
        do
        {
            // The first request has no pageToken; each later one carries the token from the
            // previous response.
            var url = string.Concat(_options.Paths.CollectionUrl(collection), "?pageSize=1000", mask, page is null ? string.Empty : "&pageToken=" + Uri.EscapeDataString(page));
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // Any non-success status throws and discards the pages already collected.
            response.EnsureSuccessStatusCode();
            using var payload = JsonDocument.Parse(await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false));
            // A response may omit "documents" entirely, which adds nothing for that page.
            if (payload.RootElement.TryGetProperty("documents", out var documents))
                foreach (var raw in documents.EnumerateArray())
                    if (Infrastructure.Firestore.FirestoreDocument.From(raw) is { } item) result.Add(item);
            // Paging stops once nextPageToken is absent, null or blank.
            page = payload.RootElement.TryGetProperty("nextPageToken", out var next) ? next.GetString() : null;
        } while (!string.IsNullOrWhiteSpace(page));
        return result;
    }
}
