/*
 * Reads and writes the Firestore REST documents for the whisper transcription feature: one
 * settings document, a trigger-phrase collection, and an alert query ordered newest first. Each
 * public method checks the session and sends an HTTP request with the session's ID token as a
 * Bearer header. Any non-success status throws through EnsureSuccessStatusCode, except that a
 * missing settings document reads as defaults. Writes pass every plain value through Value to get
 * Firestore typed values, and reads go through FirestoreDocument accessors. Timestamps come from
 * the injected TimeProvider, or from the system clock when none is given.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using FuneralCRM.Application.Ats;
using FuneralCRM.Application.Authentication;
using FuneralCRM.Domain.Ats;
using FuneralCRM.Infrastructure.Authentication;
using FuneralCRM.Infrastructure.Firestore;

namespace FuneralCRM.Infrastructure.Ats;

public sealed class FirestoreWhisperSource(
    HttpClient httpClient,
    FirestoreProfileOptions options,
    TimeProvider? timeProvider = null) : IWhisperSource
{
    private readonly TimeProvider _timeProvider = timeProvider ?? TimeProvider.System;

    public async Task<WhisperSettings> LoadAsync(AuthSession session, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        // A 404 makes ReadAsync return null, so a settings document that does not exist yet yields
        // Enabled false and QualityEnabled true. A null from Boolean falls back to the same
        // defaults.
        var config = await ReadAsync("app_config/whisper", session, cancellationToken).ConfigureAwait(false);
        return new WhisperSettings(
            config?.Boolean("enabled") ?? false,
            config?.Boolean("qualityEnabled") ?? true);
    }

    public async Task SaveAsync(AuthSession session, WhisperSettings settings, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(settings);

        // The two provider fields are written as fixed strings on every save, whatever the
        // settings hold.
        var fields = new Dictionary<string, object?>
        {
            ["enabled"] = settings.Enabled,
            ["qualityEnabled"] = settings.QualityEnabled,
            ["transcriptionProvider"] = "local",
            ["qualityProvider"] = "rules"
        };
        // processAfter is sent only when enabling. The update mask lists only the keys present, so
        // a disable save leaves any earlier processAfter in the document unchanged.
        if (settings.Enabled)
        {
            fields["processAfter"] = _timeProvider.GetUtcNow();
        }

        await PatchAsync("app_config/whisper", fields, session, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<TriggerPhrase>> TriggersAsync(AuthSession session, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        // Only one page of at most 300 documents is read, because ListAsync sends no page token
        // and follows none.
        var documents = await ListAsync("transcription_triggers", 300, session, cancellationToken).ConfigureAwait(false);
        var result = new List<TriggerPhrase>();
        // Documents whose word is missing, empty or whitespace are dropped, and the null-forgiving
        // ! on word depends on that filter.
        result.AddRange(documents.Where(document => !string.IsNullOrWhiteSpace(document.String("word"))).Select(document =>
            new TriggerPhrase(document.Id, document.String("word")!, WhisperRules.ParseSeverity(document.String("severity")))));
        return result;
    }

    public async Task<string> AddTriggerAsync(
        AuthSession session,
        string word,
        TriggerSeverity severity,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        var fields = new Dictionary<string, object?>
        {
            ["word"] = word,
            ["severity"] = WhisperRules.SeverityValue(severity),
            ["createdAt"] = _timeProvider.GetUtcNow()
        };
        // A POST to the collection URL creates a new document with an ID chosen by the server.
        using var request = new HttpRequestMessage(HttpMethod.Post, options.Paths.CollectionUrl("transcription_triggers"));
        request.Headers.Authorization = new("Bearer", session.IdToken);
        request.Content = JsonContent.Create(new { fields = fields.ToDictionary(pair => pair.Key, pair => Value(pair.Value)) });
        using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false));
        // Firestore returns the full resource name, such as
        // "projects/p/databases/(default)/documents/transcription_triggers/abc123". The last '/'
        // segment, "abc123", is the new ID. An absent or null name gives an empty string.
        return document.RootElement.TryGetProperty("name", out var name)
            ? name.GetString()?.Split('/').LastOrDefault() ?? string.Empty
            : string.Empty;
    }

    public async Task DeleteTriggerAsync(AuthSession session, string id, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        using var request = new HttpRequestMessage(HttpMethod.Delete, options.Paths.DocumentUrl("transcription_triggers", id));
        request.Headers.Authorization = new("Bearer", session.IdToken);
        using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
    }

    public async Task<IReadOnlyList<TriggerAlert>> AlertsAsync(AuthSession session, int limit, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);

        // This is the runQuery body. It reads trigger_alerts sorted by createdAt descending and
        // caps the result count at limit.
        var query = new
        {
            structuredQuery = new
            {
                from = new[] { new { collectionId = "trigger_alerts" } },
                orderBy = new[] { new { field = new { fieldPath = "createdAt" }, direction = "DESCENDING" } },
                limit
            }
        };
        using var request = new HttpRequestMessage(HttpMethod.Post, options.Paths.RunQueryUrl("trigger_alerts"));
        request.Headers.Authorization = new("Bearer", session.IdToken);
        request.Content = JsonContent.Create(query);
        using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        using var document = JsonDocument.Parse(await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false));
        var alerts = new List<TriggerAlert>();
        // The runQuery response is a JSON array of result objects. Entries without a "document"
        // property, such as one that carries only a read time, are skipped.
        foreach (var item in document.RootElement.EnumerateArray())
        {
            if (!item.TryGetProperty("document", out var raw))
            {
                continue;
            }

            var alertDocument = FirestoreDocument.From(raw);
            if (alertDocument is null)
            {
                continue;
            }

            // Absent fields take fallbacks: createdAt becomes the Unix epoch, type becomes
            // "keyword", and other strings become empty. qualitySummary stays null when absent,
            // and an integer qualityScore is narrowed to int.
            alerts.Add(new TriggerAlert(
                alertDocument.Id,
                alertDocument.Timestamp("createdAt") ?? DateTimeOffset.UnixEpoch,
                alertDocument.String("triggerWord") ?? string.Empty,
                WhisperRules.ParseSeverity(alertDocument.String("severity")),
                alertDocument.String("type") ?? "keyword",
                alertDocument.String("phone") ?? string.Empty,
                alertDocument.String("clientName") ?? string.Empty,
                alertDocument.String("transcriptExcerpt") ?? string.Empty,
                alertDocument.Long("qualityScore") is { } score ? (int)score : null,
                alertDocument.String("qualitySummary")));
        }

        return alerts;
    }

    /// <summary>
    /// Returns null when the document does not exist and throws on any other failure status. The
    /// caller's null-conditional reads cover both that null and a null from FirestoreDocument.From.
    /// </summary>
    private async Task<FirestoreDocument?> ReadAsync(string path, AuthSession session, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, options.Paths.PathUrl(path));
        request.Headers.Authorization = new("Bearer", session.IdToken);
        using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false));
        return FirestoreDocument.From(document.RootElement);
    }

    private async Task<IReadOnlyList<FirestoreDocument>> ListAsync(
        string collection,
        int pageSize,
        AuthSession session,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"{options.Paths.CollectionUrl(collection)}?pageSize={pageSize}");
        request.Headers.Authorization = new("Bearer", session.IdToken);
        using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false));
        var result = new List<FirestoreDocument>();
        // When the collection has no documents, the response has no "documents" property, so the
        // method returns an empty list instead of failing.
        if (document.RootElement.TryGetProperty("documents", out var documents))
        {
            foreach (var item in documents.EnumerateArray())
            {
                var parsed = FirestoreDocument.From(item);
                if (parsed is not null)
                {
                    result.Add(parsed);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Updates only the given fields of one document, and sends them in the same typed-value form
    /// as AddTriggerAsync.
    /// </summary>
    private async Task PatchAsync(
        string path,
        IReadOnlyDictionary<string, object?> fields,
        AuthSession session,
        CancellationToken cancellationToken)
    {
        // The keys enabled and qualityEnabled build
        // "&updateMask.fieldPaths=enabled&updateMask.fieldPaths=qualityEnabled". The leading '&'
        // is trimmed before the string is joined after '?'. With the mask, Firestore replaces only
        // these fields and keeps the rest of the document.
        var mask = string.Concat(fields.Keys.Select(field => "&updateMask.fieldPaths=" + Uri.EscapeDataString(field)));
        using var request = new HttpRequestMessage(HttpMethod.Patch, options.Paths.PathUrl(path) + "?" + mask.TrimStart('&'));
        request.Headers.Authorization = new("Bearer", session.IdToken);
        request.Content = JsonContent.Create(new { fields = fields.ToDictionary(pair => pair.Key, pair => Value(pair.Value)) });
        using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Maps a value to the Firestore typed-value object for its runtime type. A long, such as 5L,
    /// becomes {"integerValue":"5"} because Firestore carries 64-bit integers as strings. A
    /// timestamp is converted to UTC and loses its sub-second part. Anything else, including an int
    /// or a double, becomes a stringValue through ToString.
    /// </summary>
    private static object? Value(object? value) => value switch
    {
        null => new { nullValue = (string?)null },
        bool flag => new { booleanValue = flag },
        long integer => new { integerValue = integer.ToString(CultureInfo.InvariantCulture) },
        DateTimeOffset timestamp => new { timestampValue = timestamp.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture) },
        _ => new { stringValue = value.ToString() ?? string.Empty }
    };
}
