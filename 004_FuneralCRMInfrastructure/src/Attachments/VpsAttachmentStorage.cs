/*
 * Uploads attachment bytes to the files service as multipart form data and streams them back by
 * file id, sending the session ID token as a Bearer header. UploadAsync returns the service's file
 * id and size, together with a download URL built from the configured base address, for the caller
 * to keep as attachment metadata. The base address is normalised once, at construction.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text.Json;
using FuneralCRM.Application.Attachments;
using FuneralCRM.Application.Authentication;
using FuneralCRM.Domain.Attachments;
using FuneralCRM.Infrastructure.Catalog;

namespace FuneralCRM.Infrastructure.Attachments;

/// <summary>
/// Хранение файлов вложений на VPS (files-service) через multipart-загрузку,
/// как обложки каталога. Клиент передаёт байты и читает fileId и размер из
/// ответа, а download-ссылку строит от базового адреса сервиса.
/// </summary>
public sealed class VpsAttachmentStorage(HttpClient httpClient, string baseUrl) : IAttachmentStorage
{
    /// <summary>
    /// A blank base URL falls back to the cover storage default. Otherwise surrounding spaces and
    /// trailing slashes are removed so paths starting with '/api/files' can be appended directly,
    /// e.g. 'host/' becomes 'host' and then 'host/api/files/upload'.
    /// </summary>
    private readonly string _baseUrl = string.IsNullOrWhiteSpace(baseUrl)
        ? VpsCoverStorage.DefaultBaseUrl
        : baseUrl.Trim().TrimEnd('/');

    public async Task<UploadedAttachment> UploadAsync(
        AuthSession session,
        AttachmentOwner owner,
        long ownerId,
        string fileName,
        string? contentType,
        Stream content,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(content);

        // Для вложения files-service получает владельца (заявка/сообщение)
        // и его идентификатор.
        var url = $"{_baseUrl}/api/files/upload" +
                  $"?owner={AttachmentRules.OwnerValue(owner)}" +
                  $"&ownerId={ownerId.ToString(CultureInfo.InvariantCulture)}" +
                  "&type=attachment";

        using var form = new MultipartFormDataContent();
        // Disposing the StreamContent also disposes the caller's content stream, so that stream
        // cannot be reused after this call.
        using var file = new StreamContent(content);
        // contentType is passed as is; when it is missing, no Content-Type header is set on the part.
        if (!string.IsNullOrWhiteSpace(contentType))
        {
            file.Headers.ContentType = new MediaTypeHeaderValue(contentType);
        }
        // Path.GetFileName keeps only the last path segment, e.g. 'docs/act.pdf' is sent as
        // 'act.pdf'.
        form.Add(file, "file", Path.GetFileName(fileName));

        using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = form };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.IdToken);

        using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(
            await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false));

        var root = document.RootElement;
        // A missing, null or blank id is treated as a failed upload and throws.
        var fileId = root.TryGetProperty("id", out var idElement) ? idElement.GetString() : null;
        if (string.IsNullOrWhiteSpace(fileId))
        {
            throw new InvalidOperationException("Сервис файлов не вернул идентификатор.");
        }

        // A missing size, or a number that does not fit in a long, is recorded as 0 rather than
        // failing the upload.
        var size = root.TryGetProperty("size", out var sizeElement) && sizeElement.TryGetInt64(out var parsed)
            ? parsed
            : 0L;

        // download-ссылка строится от базового адреса сервиса, URL из ответа
        // files-service не используется.
        return new UploadedAttachment(fileId, AttachmentRules.DownloadUrl(_baseUrl, fileId), size);
    }

    public async Task DownloadAsync(
        AuthSession session, string fileId, Stream destination, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(destination);
        ArgumentException.ThrowIfNullOrWhiteSpace(fileId);

        using var request = new HttpRequestMessage(HttpMethod.Get,
            _baseUrl + "/api/files/" + Uri.EscapeDataString(fileId));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.IdToken);

        // ResponseHeadersRead returns once the headers arrive, so the body is copied to
        // destination as it streams instead of being buffered in memory first. The destination is
        // written from its current position.
        using var response = await httpClient
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        await response.Content.CopyToAsync(destination, cancellationToken).ConfigureAwait(false);
    }
}
