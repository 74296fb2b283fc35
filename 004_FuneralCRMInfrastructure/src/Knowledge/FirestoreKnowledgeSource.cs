/*
 * Syncs a knowledge base (categories, folders, articles, quiz questions, read progress, contacts
 * and places) with Firestore collections over its REST API. DownloadAsync pages through seven
 * collections at once, drops soft-deleted documents and maps the rest into a timestamped
 * KnowledgeSnapshot. The Save methods build a flat field dictionary and hand it to PatchAsync.
 * PatchAsync writes only those fields through an update mask and encodes each value with Value.
 * Deletion is a patch that flags the document rather than removing it.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Text.Json;
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Knowledge;
using FuneralCRM.Domain.Knowledge;
using FuneralCRM.Infrastructure.Authentication;
using FuneralCRM.Infrastructure.Firestore;
namespace FuneralCRM.Infrastructure.Knowledge;
public sealed class FirestoreKnowledgeSource(HttpClient httpClient, FirestoreProfileOptions options, TimeProvider? timeProvider = null) : IKnowledgeRemoteSource
{
    /// <summary>
    /// Injectable clock used for every updatedAt/createdAt stamp and for the snapshot time, so
    /// tests can fix "now"; defaults to the system clock.
    /// </summary>
    private readonly TimeProvider _timeProvider = timeProvider ?? TimeProvider.System;
    public async Task<KnowledgeSnapshot> DownloadAsync(AuthSession session, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        // All seven listings are started before any is awaited, so their HTTP paging runs
        // concurrently rather than one collection after another.
        var categories = ListAsync("kb_categories", session.IdToken, cancellationToken);
        var folders = ListAsync("kb_folders", session.IdToken, cancellationToken);
        var articles = ListAsync("kb_articles", session.IdToken, cancellationToken);
        var questions = ListAsync("kb_quiz_questions", session.IdToken, cancellationToken);
        var progress = ListAsync("kb_progress", session.IdToken, cancellationToken);
        var contacts = ListAsync("kb_contacts", session.IdToken, cancellationToken);
        var places = ListAsync("kb_places", session.IdToken, cancellationToken);
        // If any listing throws (HTTP error, bad JSON, cancellation), WhenAll rethrows and no
        // partial snapshot is built; the later awaits only unwrap already finished tasks.
        await Task.WhenAll(categories, folders, articles, questions, progress, contacts, places).ConfigureAwait(false);
        // Each collection goes through the same pipeline: Alive removes soft-deleted documents,
        // the mapper returns null for rows missing a required key, and OfType drops those nulls.
        return new KnowledgeSnapshot([.. Alive(await categories).Select(ToCategory).OfType<KbCategory>()], [.. Alive(await folders).Select(ToFolder).OfType<KbFolder>()], [.. Alive(await articles).Select(ToArticle).OfType<KbArticle>()], [.. Alive(await questions).Select(ToQuestion).OfType<KbQuizQuestion>()], [.. Alive(await progress).Select(ToProgress).OfType<KbProgress>()], [.. Alive(await contacts).Select(ToContact).OfType<KbContact>()], [.. Alive(await places).Select(ToPlace).OfType<KbPlace>()], _timeProvider.GetUtcNow());
    }

    public Task SaveProgressAsync(AuthSession session, KbProgress progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session); ArgumentNullException.ThrowIfNull(progress);
        const string collection = "kb_progress";
        // The document name and the stored id field both come from the same ProgressId call, so a
        // later save for the same article and user patches the same document.
        var documentId = KnowledgeRules.ProgressId(progress.ArticleId, progress.UserId);
        var fields = new Dictionary<string, object?>
        {
            ["id"] = KnowledgeRules.ProgressId(progress.ArticleId, progress.UserId), ["articleId"] = progress.ArticleId,
            ["userId"] = progress.UserId, ["isRead"] = progress.IsRead, ["quizPassed"] = progress.QuizPassed,
            ["quizScore"] = progress.QuizScore is null ? null : (long)progress.QuizScore.Value,
            ["readAt"] = progress.ReadAt?.ToUnixTimeMilliseconds(),
            ["quizPassedAt"] = progress.QuizPassedAt?.ToUnixTimeMilliseconds(),
            ["updatedAt"] = _timeProvider.GetUtcNow().ToUnixTimeMilliseconds(), ["deleted"] = false
        };
        return PatchAsync(collection, documentId, fields, session, cancellationToken);
    }

    public Task SaveCategoryAsync(AuthSession session, KbCategory category, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session); ArgumentNullException.ThrowIfNull(category);
        const string collection = "kb_categories";
        // A single timestamp is reused for createdAt and updatedAt. Both are in the mask, so every
        // save rewrites createdAt as well.
        var now = _timeProvider.GetUtcNow().ToUnixTimeMilliseconds();
        var documentId = category.Id.ToString(CultureInfo.InvariantCulture);
        var fields = new Dictionary<string, object?>
        {
            ["id"] = category.Id, ["name"] = category.Name.Trim(), ["icon"] = category.Icon,
            ["targetRole"] = string.IsNullOrWhiteSpace(category.TargetRole) ? null : category.TargetRole,
            ["sortOrder"] = (long)category.SortOrder, ["createdAt"] = now, ["updatedAt"] = now, ["deleted"] = false
        };
        return PatchAsync(collection, documentId, fields, session, cancellationToken);
    }

    public Task SaveFolderAsync(AuthSession session, KbFolder folder, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session); ArgumentNullException.ThrowIfNull(folder);
        const string collection = "kb_folders";
        var now = _timeProvider.GetUtcNow().ToUnixTimeMilliseconds();
        var documentId = folder.Id.ToString(CultureInfo.InvariantCulture);
        var fields = new Dictionary<string, object?>
        {
            ["id"] = folder.Id, ["categoryId"] = folder.CategoryId, ["parentFolderId"] = folder.ParentFolderId,
            ["name"] = folder.Name.Trim(), ["sortOrder"] = (long)folder.SortOrder, ["createdAt"] = now, ["updatedAt"] = now, ["deleted"] = false
        };
        return PatchAsync(collection, documentId, fields, session, cancellationToken);
    }

    public Task SaveArticleAsync(AuthSession session, KbArticle article, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session); ArgumentNullException.ThrowIfNull(article);
        const string collection = "kb_articles";
        var now = _timeProvider.GetUtcNow().ToUnixTimeMilliseconds();
        var documentId = article.Id.ToString(CultureInfo.InvariantCulture);
        var fields = new Dictionary<string, object?>
        {
            ["id"] = article.Id, ["categoryId"] = article.CategoryId, ["folderId"] = article.FolderId,
            ["title"] = article.Title.Trim(), ["content"] = article.Content, ["type"] = article.Type,
            ["videoUrl"] = article.VideoUrl, ["phone"] = article.Phone, ["isTraining"] = article.IsTraining,
            ["sortOrder"] = (long)article.SortOrder, ["createdAt"] = now, ["updatedAt"] = now, ["deleted"] = false
        };
        return PatchAsync(collection, documentId, fields, session, cancellationToken);
    }

    public Task SaveQuestionAsync(AuthSession session, KbQuizQuestion question, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session); ArgumentNullException.ThrowIfNull(question);
        const string collection = "kb_quiz_questions";
        var documentId = question.Id.ToString(CultureInfo.InvariantCulture);
        // Unlike the other entity saves, questions carry no createdAt, so only updatedAt is
        // refreshed.
        var fields = new Dictionary<string, object?>
        {
            ["id"] = question.Id, ["articleId"] = question.ArticleId, ["question"] = question.Question.Trim(),
            ["type"] = question.Type, ["options"] = question.Options, ["correctIndex"] = (long)question.CorrectIndex,
            ["correctText"] = question.CorrectText, ["sortOrder"] = (long)question.SortOrder,
            ["updatedAt"] = _timeProvider.GetUtcNow().ToUnixTimeMilliseconds(), ["deleted"] = false
        };
        return PatchAsync(collection, documentId, fields, session, cancellationToken);
    }

    /// <summary>
    /// Soft delete: only deleted and updatedAt are in the mask, so the document's other fields stay
    /// untouched, and Alive hides the document on the next download. The collection name is used as
    /// given.
    /// </summary>
    public Task DeleteAsync(AuthSession session, string collection, long id, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        var documentId = id.ToString(CultureInfo.InvariantCulture);
        var fields = new Dictionary<string, object?> { ["deleted"] = true, ["updatedAt"] = _timeProvider.GetUtcNow().ToUnixTimeMilliseconds() };
        return PatchAsync(collection, documentId, fields, session, cancellationToken);
    }

    private static IEnumerable<FirestoreDocument> Alive(IReadOnlyList<FirestoreDocument> documents) => documents.Where(document => !document.IsDeleted);
    /// <summary>
    /// The id comes from the stored id field, falling back to parsing the Firestore document name.
    /// A missing updatedAt becomes UnixEpoch.
    /// </summary>
    private static KbCategory? ToCategory(FirestoreDocument document) => (document.Long("id") ?? FirestoreDocument.ParseLong(document.Id)) is { } id ? new KbCategory(id, document.String("name") ?? string.Empty, document.String("icon"), document.String("targetRole"), (int)(document.Long("sortOrder") ?? 0), document.Timestamp("updatedAt") ?? DateTimeOffset.UnixEpoch) : null;
    /// <summary>
    /// Folders without a categoryId are skipped; a missing parentFolderId stays null, which the
    /// code passes through as a top-level folder.
    /// </summary>
    private static KbFolder? ToFolder(FirestoreDocument document) => (document.Long("id") ?? FirestoreDocument.ParseLong(document.Id)) is { } id && document.Long("categoryId") is { } category ? new KbFolder(id, category, document.Long("parentFolderId"), document.String("name") ?? string.Empty, (int)document.Long("sortOrder").GetValueOrDefault()) : null;
    /// <summary>
    /// Articles are kept even without a categoryId, which then defaults to 0. A missing type
    /// defaults to TEXT.
    /// </summary>
    private static KbArticle? ToArticle(FirestoreDocument document) => (document.Long("id") ?? FirestoreDocument.ParseLong(document.Id)) is { } id ? new KbArticle(id, document.Long("categoryId") ?? 0, document.Long("folderId"), document.String("title") ?? string.Empty, document.String("content") ?? string.Empty, document.String("type") ?? "TEXT", document.String("videoUrl"), document.String("phone"), document.Boolean("isTraining") ?? false, (int)document.Long("sortOrder").GetValueOrDefault()) : null;
    /// <summary>
    /// Questions require an articleId. A missing correctIndex or sortOrder becomes 0, and a missing
    /// type becomes SINGLE_CHOICE.
    /// </summary>
    private static KbQuizQuestion? ToQuestion(FirestoreDocument document) => (document.Long("id") ?? FirestoreDocument.ParseLong(document.Id)) is { } id && document.Long("articleId") is { } article ? new KbQuizQuestion(id, article, document.String("question") ?? string.Empty, document.String("type") ?? "SINGLE_CHOICE", document.Strings("options"), (int)document.Long("correctIndex").GetValueOrDefault(), document.String("correctText"), (int)document.Long("sortOrder").GetValueOrDefault()) : null;
    /// <summary>
    /// Progress has no id fallback. The row is kept only if articleId is present and userId is
    /// non-blank. quizScore stays null when the field is absent.
    /// </summary>
    private static KbProgress? ToProgress(FirestoreDocument document) => document.Long("articleId") is { } article && document.String("userId") is { } user && !string.IsNullOrWhiteSpace(user) ? new KbProgress(article, user, document.Boolean("isRead") ?? false, document.Boolean("quizPassed") ?? false, document.Long("quizScore") is { } score ? (int)score : null, document.Timestamp("readAt"), document.Timestamp("quizPassedAt")) : null;
    private static KbContact? ToContact(FirestoreDocument document) => (document.Long("id") ?? FirestoreDocument.ParseLong(document.Id)) is { } id ? new KbContact(id, document.String("name") ?? string.Empty, document.Long("categoryId"), document.Long("folderId"), document.String("position"), document.String("phone"), document.String("note"), (int)document.Long("sortOrder").GetValueOrDefault()) : null;
    private static KbPlace? ToPlace(FirestoreDocument document) => (document.Long("id") ?? FirestoreDocument.ParseLong(document.Id)) is { } id && document.Long("categoryId") is { } category ? new KbPlace(id, category, document.Long("folderId"), document.String("name") ?? string.Empty, document.String("address"), document.String("phone"), document.String("cabinet"), document.String("employeeName"), document.String("note"), (int)document.Long("sortOrder").GetValueOrDefault()) : null;

    /// <summary>
    /// Collects every page of one collection. Example: 2,300 documents take three requests of up to
    /// 1000, the last of which returns no nextPageToken.
    /// </summary>
    private async Task<IReadOnlyList<FirestoreDocument>> ListAsync(string collection, string token, CancellationToken cancellationToken)
    {
        var documents = new List<FirestoreDocument>();
        string? pageToken = null;
        do
        {
            // The page token is escaped because it is opaque text that can contain characters
            // unsafe in a query string.
            var url = options.Paths.CollectionUrl(collection) + "?pageSize=1000" + (pageToken is null ? string.Empty : "&pageToken=" + Uri.EscapeDataString(pageToken));
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // A non-success status throws HttpRequestException, discarding any pages already
            // gathered for this collection.
            response.EnsureSuccessStatusCode();
            using var json = await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false), cancellationToken: cancellationToken).ConfigureAwait(false);
            // An empty collection responds without a documents property, which yields an empty
            // list rather than an error. Items that FirestoreDocument.From cannot read are
            // skipped.
            if (json.RootElement.TryGetProperty("documents", out var array))
                foreach (var item in array.EnumerateArray())
                    if (FirestoreDocument.From(item) is { } document) documents.Add(document);
            // A missing, null or blank nextPageToken ends the loop.
            pageToken = json.RootElement.TryGetProperty("nextPageToken", out var next) ? next.GetString() : null;
        } while (!string.IsNullOrWhiteSpace(pageToken));
        return documents;
    }

    private async Task PatchAsync(string collection, string documentId, IReadOnlyDictionary<string, object?> fields, AuthSession session, CancellationToken cancellationToken)
    {
        // Builds one updateMask.fieldPaths parameter per key. For DeleteAsync this gives
        // "?updateMask.fieldPaths=deleted&updateMask.fieldPaths=updatedAt" once the leading
        // ampersand is trimmed. Fields not named in the mask are left as stored.
        var mask = string.Concat(fields.Keys.Select(field => "&updateMask.fieldPaths=" + Uri.EscapeDataString(field)));
        var url = options.Paths.DocumentUrl(collection, documentId) + "?" + mask.TrimStart('&');
        using var request = new HttpRequestMessage(HttpMethod.Patch, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.IdToken);
        // Produces Firestore's typed-value body, for example
        // {"fields":{"deleted":{"booleanValue":true}}}, converting each dictionary value through
        // Value.
        request.Content = JsonContent.Create(new { fields = fields.ToDictionary(pair => pair.Key, pair => Value(pair.Value)) });
        using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Maps CLR values to Firestore value objects. Order matters: a string is not an
    /// IReadOnlyList&lt;string&gt;, so it reaches the default stringValue branch. Long integers are
    /// sent as invariant-culture strings. Any other type (int, double, DateTimeOffset) is also
    /// written as its ToString text.
    /// </summary>
    private static object Value(object? value) => value switch
    {
        null => new { nullValue = (string?)null },
        bool boolean => new { booleanValue = boolean },
        long integer => new { integerValue = integer.ToString(CultureInfo.InvariantCulture) },
        IReadOnlyList<string> items => new { arrayValue = new { values = items.Select(item => new { stringValue = item }).ToArray() } },
        _ => new { stringValue = value.ToString() ?? string.Empty }
    };
}
