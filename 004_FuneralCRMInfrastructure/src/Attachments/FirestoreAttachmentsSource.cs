/*
 * Keeps attachment metadata in the Firestore attachments collection through the REST API, with the
 * session ID token as a Bearer header on every call. SaveAsync and DeleteAsync both go through
 * PatchAsync, which writes only the fields it is given to the document named by the decimal
 * attachment id. Deletion sets a flag rather than removing the document. OfOrderAsync runs a
 * structured query on ownerId, and ToAttachment turns each result into an AttachmentRecord.
 * Documents that ToAttachment cannot interpret, or that belong to another owner type, are dropped.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using FuneralCRM.Application.Attachments;
using FuneralCRM.Application.Authentication;
using FuneralCRM.Domain.Attachments;
using FuneralCRM.Infrastructure.Authentication;
using FuneralCRM.Infrastructure.Firestore;

namespace FuneralCRM.Infrastructure.Attachments;

/// <summary>
/// Метаданные вложений в основном Firestore-проекте. Байты файлов лежат на VPS и
/// сюда не попадают — сохраняются только путь, размер, MIME и деривированные URL.
/// </summary>
public sealed class FirestoreAttachmentsSource(
    HttpClient httpClient,
    FirestoreProfileOptions options,
    TimeProvider? timeProvider = null) : IAttachmentsSource
{
    private const string Collection = "attachments";

    private readonly TimeProvider _timeProvider = timeProvider ?? TimeProvider.System;

    public async Task<IReadOnlyList<AttachmentRecord>> OfOrderAsync(
        AuthSession session, long orderId, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);

        // ownerId is stored as text (see SaveAsync), so the filter compares against the decimal
        // string of orderId. The query does not filter on ownerType, so an attachment of another
        // owner type with the same numeric id also matches, and the Owner check below removes it.
        // At most 200 documents are returned, and no further pages are requested.
        object query = new
        {
            structuredQuery = new
            {
                from = new[] { new { collectionId = Collection } },
                where = new
                {
                    fieldFilter = new
                    {
                        field = new { fieldPath = "ownerId" },
                        op = "EQUAL",
                        value = new { stringValue = Text(orderId) },
                    },
                },
                limit = 200,
            },
        };

        var documents = await RunQueryAsync(query, session, cancellationToken).ConfigureAwait(false);
        var attachments = new List<AttachmentRecord>();
        foreach (var document in documents)
        {
            // Documents flagged as deleted are dropped here rather than in the query.
            if (document.IsDeleted)
            {
                continue;
            }

            var attachment = ToAttachment(document);
            if (attachment is not null && attachment.Owner == AttachmentOwner.Order)
            {
                attachments.Add(attachment);
            }
        }

        return attachments;
    }

    public Task SaveAsync(AuthSession session, AttachmentRecord attachment, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(attachment);

        // id and sizeBytes are longs and become integerValue. Timestamps are Unix milliseconds,
        // not Firestore timestamps. ownerId goes through Text, so it becomes a stringValue that
        // the query in OfOrderAsync can match. deleted is always reset to false, so saving a
        // record with the id of a deleted one makes it visible again.
        var fields = new Dictionary<string, object?>
        {
            ["id"] = attachment.Id,
            ["ownerType"] = AttachmentRules.OwnerField(attachment.Owner),
            ["ownerId"] = Text(attachment.OwnerId),
            ["displayName"] = attachment.DisplayName,
            ["mime"] = attachment.Mime ?? "application/octet-stream",
            ["sizeBytes"] = attachment.SizeBytes,
            ["path"] = attachment.Path,
            ["downloadUrl"] = attachment.DownloadUrl,
            // Провайдер и идентификатор файла на VPS.
            ["storageProvider"] = "vps",
            ["fileId"] = attachment.FileId,
            ["createdAt"] = attachment.CreatedAt.ToUnixTimeMilliseconds(),
            ["updatedAt"] = _timeProvider.GetUtcNow().ToUnixTimeMilliseconds(),
            ["deleted"] = false,
        };
        return PatchAsync(Text(attachment.Id), fields, session, cancellationToken);
    }

    public Task DeleteAsync(AuthSession session, long attachmentId, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        // Only id, deleted and updatedAt are in the update mask, so the rest of the metadata stays
        // in place and the stored file is not touched.
        var fields = new Dictionary<string, object?>
        {
            ["id"] = attachmentId,
            ["deleted"] = true,
            ["updatedAt"] = _timeProvider.GetUtcNow().ToUnixTimeMilliseconds(),
        };
        return PatchAsync(Text(attachmentId), fields, session, cancellationToken);
    }

    private static AttachmentRecord? ToAttachment(FirestoreDocument document)
    {
        // The id field wins; without it the document name is parsed. For example, a document named
        // 42 yields 42, while a non-numeric name returns null and OfOrderAsync skips the document.
        var id = document.Long("id") ?? (long.TryParse(document.Id, out var parsed) ? parsed : null);
        if (id is null)
        {
            return null;
        }

        // Документ без известного типа владельца нам не понятен — пропускаем,
        // чтобы вложение заявки не показалось вложением сообщения.
        var owner = AttachmentRules.ParseOwner(document.String("ownerType"));
        if (owner is null)
        {
            return null;
        }

        var path = document.String("path");
        // Missing values get defaults: the name becomes 'file' and the size 0. A createdAt that is
        // missing or not positive becomes the Unix epoch through Moment. A missing fileId is
        // derived from path by AttachmentRules.FileIdOf.
        return new AttachmentRecord(
            Id: id.Value,
            Owner: owner.Value,
            OwnerId: document.Long("ownerId") ?? 0,
            DisplayName: document.String("displayName") ?? "file",
            Mime: document.String("mime"),
            SizeBytes: document.Long("sizeBytes") ?? 0,
            Path: path,
            DownloadUrl: document.String("downloadUrl"),
            FileId: document.String("fileId") ?? AttachmentRules.FileIdOf(path),
            CreatedAt: Moment(document.Long("createdAt")) ?? DateTimeOffset.UnixEpoch);
    }

    private async Task<IReadOnlyList<FirestoreDocument>> RunQueryAsync(
        object query, AuthSession session, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, options.Paths.RunQueryUrl(Collection))
        {
            Content = JsonContent.Create(query),
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.IdToken);

        using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false));

        var result = new List<FirestoreDocument>();
        // runQuery answers with an array of rows. Rows without a document property, and documents
        // that From cannot parse, are skipped, so an empty result yields an empty list.
        foreach (var row in document.RootElement.EnumerateArray())
        {
            if (row.TryGetProperty("document", out var documentElement) &&
                FirestoreDocument.From(documentElement) is { } parsed)
            {
                result.Add(parsed);
            }
        }

        return result;
    }

    private async Task PatchAsync(
        string documentId,
        IReadOnlyDictionary<string, object?> fields,
        AuthSession session,
        CancellationToken cancellationToken)
    {
        // Builds one updateMask.fieldPaths parameter per key, then trims the leading '&' so the
        // query string starts cleanly.
        var mask = string.Concat(fields.Keys.Select(field =>
            "&updateMask.fieldPaths=" + Uri.EscapeDataString(field)));
        var url = options.Paths.DocumentUrl(Collection, documentId) + "?" + mask.TrimStart('&');

        using var request = new HttpRequestMessage(HttpMethod.Patch, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.IdToken);
        request.Content = JsonContent.Create(new { fields = fields.ToDictionary(pair => pair.Key, pair => Value(pair.Value)) });

        using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// The '&gt; 0' pattern is false for null, so null, 0 and negative values all give null.
    /// </summary>
    private static DateTimeOffset? Moment(long? milliseconds) =>
        milliseconds is > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(milliseconds.Value) : null;

    private static string Text(long value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// There is no DateTimeOffset branch because this class passes timestamps in as long
    /// milliseconds. Other types, such as int, end up as stringValue text.
    /// </summary>
    private static object Value(object? value) => value switch
    {
        null => new { nullValue = (string?)null },
        bool boolean => new { booleanValue = boolean },
        long number => new { integerValue = Text(number) },
        _ => new { stringValue = value.ToString() ?? string.Empty },
    };
}
