/*
 * Asks the update server for the latest Windows release and downloads its package, sending the
 * session IdToken as a Bearer header on both requests. The base URL is read from the delegate on
 * each call. An empty base URL makes LatestAsync report no update and makes DownloadAsync throw.
 * LatestAsync builds an AppRelease only when "available" is true. DownloadAsync fetches the file
 * named by that release, streams it into a ".part" file, then moves it over the destination.
 */
using System.IO;
using System.Net.Http.Headers;
using System.Text.Json;
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Updates;
using FuneralCRM.Domain.Updates;

namespace FuneralCRM.Infrastructure.Updates;

/// <summary>
/// Источник обновлений на сервере: <c>GET /api/updates/windows</c> с JWT-сессией FuneralCRM,
/// скачивание пакета стримом с отчётом о прогрессе.
/// </summary>
public sealed class VpsAppReleaseSource : IAppReleaseSource
{
    private readonly HttpClient httpClient;
    /// <summary>
    /// Invoked on every request, so a changed server address takes effect without recreating this
    /// source.
    /// </summary>
    private readonly Func<string?> baseUrl;

    public VpsAppReleaseSource(HttpClient httpClient, Func<string?> baseUrl)
    {
        this.httpClient = httpClient;
        this.baseUrl = baseUrl;
    }

    public async Task<AppRelease?> LatestAsync(AuthSession session, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        var root = Root();
        if (root is null)
        {
            return null;
        }
        using var request = new HttpRequestMessage(HttpMethod.Get, $"{root}/api/updates/windows");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.IdToken);
        using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // An error status such as 401 or 500 means "no update" rather than an exception, but
        // network failures and cancellation still propagate.
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }
        using var document = JsonDocument.Parse(await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false));
        var root2 = document.RootElement;
        // A missing or false "available" means no update. GetBoolean throws if the value is not a
        // JSON boolean.
        if (!root2.TryGetProperty("available", out var availableElement) || !availableElement.GetBoolean())
        {
            return null;
        }
        // Missing fields fall back to empty strings, build 0, size 0 and null notes. A JSON null
        // string also becomes empty.
        var version = root2.TryGetProperty("version", out var versionElement) ? versionElement.GetString() ?? string.Empty : string.Empty;
        var build = root2.TryGetProperty("build", out var buildElement) && buildElement.TryGetInt32(out var parsedBuild) ? parsedBuild : 0;
        var fileName = root2.TryGetProperty("fileName", out var fileElement) ? fileElement.GetString() ?? string.Empty : string.Empty;
        var sha = root2.TryGetProperty("sha256", out var shaElement) ? shaElement.GetString() ?? string.Empty : string.Empty;
        var size = root2.TryGetProperty("sizeBytes", out var sizeElement) && sizeElement.TryGetInt64(out var parsedSize) ? parsedSize : 0L;
        var notes = root2.TryGetProperty("notes", out var notesElement) ? notesElement.GetString() : null;
        return new AppRelease(version, build, fileName, sha, size, notes);
    }

    public async Task DownloadAsync(
        AuthSession session,
        AppRelease release,
        string destinationPath,
        IProgress<double> progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(release);
        var root = Root() ?? throw new InvalidOperationException("Адрес сервера обновлений не задан.");
        using var request = new HttpRequestMessage(
            HttpMethod.Get,
            $"{root}/api/updates/file/{Uri.EscapeDataString(release.FileName)}");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.IdToken);
        // ResponseHeadersRead returns once the headers arrive, so the body is streamed rather than
        // buffered in memory.
        using var response = await httpClient
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        // Unlike LatestAsync, an error status here throws.
        response.EnsureSuccessStatusCode();
        // Without Content-Length the advertised release size is used. If both are 0, no progress
        // is reported.
        var total = response.Content.Headers.ContentLength ?? release.SizeBytes;
        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        var temporary = destinationPath + ".part";
        // File.Create truncates any leftover .part file. The block closes the file before it is
        // moved.
        await using (var target = File.Create(temporary))
        {
            var buffer = new byte[81920];
            long written = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                written += read;
                if (total > 0)
                {
                    // E.g. 40,960 of 81,920 bytes reports 0.5. Min caps the value at 1.0 if more
                    // bytes arrive than expected.
                    progress?.Report(Math.Min(1.0, written / (double)total));
                }
            }
        }
        // File.Move without overwrite throws when the target exists, hence the delete first.
        if (File.Exists(destinationPath))
        {
            File.Delete(destinationPath);
        }
        File.Move(temporary, destinationPath);
    }

    private string? Root()
    {
        var trimmed = (baseUrl() ?? string.Empty).TrimEnd('/');
        return trimmed.Length == 0 ? null : trimmed;
    }
}
