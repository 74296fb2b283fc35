/*
 * Uploads a cover image as multipart form data to a file service, authenticated with the session's
 * ID token, and turns the JSON reply into an UploadedCover with id, public URL and size. The base
 * URL comes from the constructor or, when that is blank, from app settings.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Catalog;
using FuneralCRM.Domain.Catalog;

namespace FuneralCRM.Infrastructure.Catalog;

/// <summary>Uploads product covers to the file service.</summary>
public sealed class VpsCoverStorage : ICoverStorage
{
    private readonly HttpClient _httpClient;
    private readonly string _baseUrl;

    public VpsCoverStorage(HttpClient httpClient, string baseUrl)
    {
        _httpClient = httpClient;
        // A supplied URL loses surrounding whitespace and trailing slashes so that
        // "/api/files/upload" joins cleanly; the settings fallback is used exactly as read and may
        // be empty.
        _baseUrl = string.IsNullOrWhiteSpace(baseUrl) ? DefaultBaseUrl : baseUrl.Trim().TrimEnd('/');
    }

    public static string DefaultBaseUrl =>
        AppSettingsFile.Read("FUNERALCRM_ATS_URL") ?? AppSettingsFile.Read("FUNERALCRM_FILES_URL") ?? string.Empty;

    public async Task<UploadedCover> UploadAsync(
        AuthSession session,
        CoverOwner owner,
        long ownerId,
        string fileName,
        Stream content,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(content);
        var url = $"{_baseUrl}/api/files/upload" +
            $"?owner={CoverRules.OwnerValue(owner)}&ownerId={ownerId}&type=cover";
        using var form = new MultipartFormDataContent();
        // Disposing this StreamContent also disposes the caller's stream, so the stream can't be
        // reused after the upload.
        using var file = new StreamContent(content);
        file.Headers.ContentType = new MediaTypeHeaderValue(CoverRules.ContentType(fileName));
        // Path.GetFileName strips any directory part, so only the bare file name is sent in the
        // form.
        form.Add(file, "file", Path.GetFileName(fileName));
        using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = form };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.IdToken);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        using var document = JsonDocument.Parse(
            await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false));
        var root = document.RootElement;
        var id = root.TryGetProperty("id", out var id0) ? id0.GetString() : null;
        // Without an id there is nothing to build a fallback public URL from, so the upload is
        // treated as failed.
        if (string.IsNullOrWhiteSpace(id))
        {
            throw new InvalidOperationException("Сервис файлов не вернул идентификатор.");
        }

        // A relative publicUrl such as "/files/x" is prefixed with the base URL. An absent or
        // empty one is built by CoverRules.PublicUrl from the base URL and id.
        var publicUrl = root.TryGetProperty("publicUrl", out var publicUrl0) &&
            publicUrl0.GetString() is { Length: > 0 } value
            ? Absolute(value)
            : CoverRules.PublicUrl(_baseUrl, id);
        // A missing or non-integer size is reported as 0.
        var size = root.TryGetProperty("size", out var size0) && size0.TryGetInt64(out var parsed) ? parsed : 0L;
        return new UploadedCover(id, publicUrl, size);
    }

    private string Absolute(string value) =>
        value.StartsWith('/') ? _baseUrl + value : value;
}
