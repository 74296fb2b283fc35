/*
 * Reads, downloads, uploads and deletes company image assets through Firebase REST calls, each
 * authorized with the session's ID token as a bearer header. The image bytes are Storage objects
 * whose names come from the bucket and a per-asset path. A Firestore settings document holds one
 * millisecond timestamp field per asset. Uploading and removing each call Storage first and then
 * patch that asset's timestamp field, so a failed Storage call throws before the timestamp
 * changes. ReadStateAsync turns those fields back into nullable moments, and a stored zero reads
 * back as no asset.
 */
using System.Net;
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
/// The Firebase Storage bucket that holds the company assets.
/// </summary>
public sealed record FirebaseStorageOptions(string Bucket)
{
    /// <summary>
    /// A bucket named after the project on the
    /// <c>firebasestorage.app</c> domain.
    /// </summary>
    public static FirebaseStorageOptions ForProject(string projectId) =>
        new($"{projectId}.firebasestorage.app");
}

/// <summary>
/// The company assets kept in Firebase: the images as Storage objects,
/// and when each was last changed as a millisecond field on the
/// <c>settings/company_assets</c> Firestore document. While that
/// document is absent, nothing has been uploaded yet.
/// </summary>
public sealed class FirebaseCompanyAssetsSource : ICompanyAssetsRemoteSource
{
    // The Firestore document that records when each asset last changed.
    private const string SettingsDocument = "settings/company_assets";

    /// <summary>
    /// The client and both options objects are shared by every call; each method builds and
    /// disposes its own request and response.
    /// </summary>
    private readonly HttpClient httpClient;
    private readonly FirestoreProfileOptions options;
    private readonly FirebaseStorageOptions storage;

    public FirebaseCompanyAssetsSource(
        HttpClient httpClient,
        FirestoreProfileOptions options,
        FirebaseStorageOptions storage)
    {
        this.httpClient = httpClient;
        this.options = options;
        this.storage = storage;
    }

    public async Task<CompanyAssetsState> ReadStateAsync(
        AuthSession session,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);

        // Fetches the whole settings document, and the timestamp for each asset is picked out
        // after parsing.
        using var request = new HttpRequestMessage(HttpMethod.Get, FirestoreUrl(SettingsDocument));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.IdToken);

        using var response = await httpClient
            .SendAsync(request, cancellationToken)
            .ConfigureAwait(false);

        // Nothing uploaded yet is a document absent, not an error.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            // Both moments are null, which callers see as neither asset having been uploaded.
            return new CompanyAssetsState(default, default);
        }

        // Any other failing status throws HttpRequestException rather than reporting an empty
        // state.
        response.EnsureSuccessStatusCode();

        using var document = JsonDocument.Parse(await response.Content
            .ReadAsStreamAsync(cancellationToken)
            .ConfigureAwait(false));
        var settings = FirestoreDocument.From(document.RootElement);

        // A null result from FirestoreDocument.From is handled the same way as a missing document.
        return settings is null
            ? new CompanyAssetsState(default, default)
            : new CompanyAssetsState(Moment(settings, CompanyAsset.Signature),
                Moment(settings, CompanyAsset.Stamp));
    }

    public async Task<byte[]> DownloadAsync(
        CompanyAsset asset,
        AuthSession session,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);

        // The alt=media query asks Storage for the object's bytes instead of its JSON metadata.
        using var request = new HttpRequestMessage(HttpMethod.Get, $"{StorageUrl(asset)}?alt=media");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.IdToken);

        using var response = await httpClient
            .SendAsync(request, cancellationToken)
            .ConfigureAwait(false);

        // A missing object throws here, unlike RemoveAsync, which accepts a 404.
        response.EnsureSuccessStatusCode();

        return await response.Content
            .ReadAsByteArrayAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task UploadAsync(
        CompanyAsset asset,
        byte[] content,
        DateTimeOffset updatedAt,
        AuthSession session,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(content);

        // The upload endpoint takes the object name as an escaped query parameter, and StorageUrl
        // escapes the same ObjectPath into its path segment, so both address the same object.
        var url = $"{FirebaseEndpoints.StorageBase}/{Uri.EscapeDataString(storage.Bucket)}/o" +
                  $"?uploadType=media&name={Uri.EscapeDataString(ObjectPath(asset))}";

        using var upload = new HttpRequestMessage(HttpMethod.Post, url);
        upload.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.IdToken);
        upload.Content = new ByteArrayContent(content);
        // The content type is fixed to PNG whatever bytes are passed in.
        upload.Content.Headers.ContentType = new MediaTypeHeaderValue("image/png");

        using var response = await httpClient
            .SendAsync(upload, cancellationToken)
            .ConfigureAwait(false);

        response.EnsureSuccessStatusCode();

        // The timestamp is written only after the upload succeeds. If this patch fails, the new
        // image stays stored under the old timestamp. An updatedAt one second after the Unix epoch
        // is stored as 1000.
        await WriteMomentAsync(asset, updatedAt.ToUnixTimeMilliseconds(), session, cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task RemoveAsync(
        CompanyAsset asset,
        AuthSession session,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);

        using var request = new HttpRequestMessage(HttpMethod.Delete, StorageUrl(asset));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.IdToken);

        using var response = await httpClient
            .SendAsync(request, cancellationToken)
            .ConfigureAwait(false);

        // Already gone is the state the removal asks for.
        if (response.StatusCode != HttpStatusCode.NotFound)
        {
            response.EnsureSuccessStatusCode();
        }

        // Zero is written instead of deleting the field, and Moment reads zero back as null, so
        // ReadStateAsync reports the asset as absent.
        await WriteMomentAsync(asset, 0L, session, cancellationToken).ConfigureAwait(false);
    }

    // Unset, zero or negative is not a moment.
    private static DateTimeOffset? Moment(FirestoreDocument document, CompanyAsset asset)
    {
        // A missing value, zero or a negative number all fail the pattern below and give null,
        // while 1500 gives 1.5 seconds after the Unix epoch.
        var milliseconds = document.Long(CompanyAssetRules.TimestampField(asset));

        return milliseconds is > 0
            ? DateTimeOffset.FromUnixTimeMilliseconds(milliseconds.Value)
            : default(DateTimeOffset?);
    }

    // Firestore's REST API takes an integer value as a decimal string.
    private async Task WriteMomentAsync(
        CompanyAsset asset,
        long milliseconds,
        AuthSession session,
        CancellationToken cancellationToken)
    {
        var field = CompanyAssetRules.TimestampField(asset);
        // The update mask limits the PATCH to this one field, so the other asset's timestamp on
        // the same document is left unchanged.
        var url = FirestoreUrl(SettingsDocument) + "?updateMask.fieldPaths=" + Uri.EscapeDataString(field);

        using var request = new HttpRequestMessage(HttpMethod.Patch, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.IdToken);
        request.Content = JsonContent.Create(new
        {
            fields = new Dictionary<string, object?>
            {
                [field] = new Dictionary<string, string?>
                {
                    ["integerValue"] = milliseconds.ToString(System.Globalization.CultureInfo.InvariantCulture),
                },
            },
        });

        using var response = await httpClient
            .SendAsync(request, cancellationToken)
            .ConfigureAwait(false);

        response.EnsureSuccessStatusCode();
    }

    private string StorageUrl(CompanyAsset asset) =>
        $"{FirebaseEndpoints.StorageBase}/{Uri.EscapeDataString(storage.Bucket)}/o/{Uri.EscapeDataString(ObjectPath(asset))}";

    /// <summary>
    /// Both the upload URL and StorageUrl go through this method, so uploads, downloads and
    /// deletions all use the same object name.
    /// </summary>
    private string ObjectPath(CompanyAsset asset) =>
        options.Paths.StorageObjectPath(CompanyAssetRules.StoragePath(asset));

    private string FirestoreUrl(string path) =>
        options.Paths.PathUrl(path);
}
