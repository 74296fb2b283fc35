namespace FuneralCRM.Application.Knowledge;

using FuneralCRM.Application.Authentication;
using FuneralCRM.Domain.Knowledge;

/// <summary>
/// Backend side of the knowledge base; save and delete calls go through here.
/// </summary>
public interface IKnowledgeRemoteSource
{
    /// One fetch returns every mirrored collection (materials via the
    /// backend default, quiz included) isolated per collection.
    Task<KnowledgeSnapshot> DownloadAsync(AuthSession session, CancellationToken cancellationToken);

    /// Explicit progress save (the desktop only ever wrote progress here).
    Task SaveProgressAsync(AuthSession session, KbProgress progress,
        CancellationToken cancellationToken);

    /// Corrections save with their server-stamped identity; the replace
    /// runs once per distinct folder (done by the store layer above).
    Task SaveCategoryAsync(AuthSession session, KbCategory category, CancellationToken cancellationToken);
    /// <summary>
    /// Saves one folder row with its server-stamped identity.
    /// </summary>
    Task SaveFolderAsync(AuthSession session, KbFolder folder, CancellationToken cancellationToken);
    /// <summary>
    /// Saves article metadata; the cache keeps no body.
    /// </summary>
    Task SaveArticleAsync(AuthSession session, KbArticle article, CancellationToken cancellationToken);
    /// <summary>
    /// Saves one quiz question.
    /// </summary>
    Task SaveQuestionAsync(AuthSession session, KbQuizQuestion question, CancellationToken cancellationToken);

    /// kb_progress | kb_folders | kb_questions deletes. kb_articles are a
    /// two-step correction (the store layer reads the article to learn its
    /// folder row, then removes both with the recomputed folder counts).
    Task DeleteAsync(AuthSession session, string collection, long id, CancellationToken cancellationToken);
}

/// <summary>
/// SQLite cache behind the single manual Knowledge refresh (#388/B1):
/// articles store only their metadata columns, never a body.
/// </summary>
public interface IKnowledgeStore
{
    /// <summary>
    /// Loads this user's knowledge cache, read before the manual refresh.
    /// </summary>
    Task<KnowledgeSnapshot> LoadAsync(string userId, CancellationToken cancellationToken);
    /// <summary>
    /// Replaces this user's cached knowledge snapshot.
    /// </summary>
    Task SaveAsync(string userId, KnowledgeSnapshot snapshot, CancellationToken cancellationToken);
}
