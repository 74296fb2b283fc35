using System.Globalization;
using FuneralCRM.Domain.Security;

namespace FuneralCRM.Domain.Knowledge;

/// <summary>Pure rules of the knowledge base — no EF Core, no framework, no I/O.</summary>
public static class KnowledgeRules
{
    /// <summary>Minimum score (0–100) to pass a test.</summary>
    public const int PassMark = 70;

    /// <summary>A category is authored and administered by an administrator.</summary>
    public static bool CanEdit(UserRole role) => role == UserRole.Admin;

    /// <summary>
    /// <para>
    /// A category is visible to a role when its target role names that role, or when no
    /// target role is set — that category is for everyone.
    /// </para>
    /// <para>
    /// A target role that names no recognised membership role still opens to everyone.
    /// </para>
    /// </summary>
    public static bool IsVisible(string? targetRole, UserRole role)
    {
        // The administrator sees every category, whatever its target role.
        if (role == UserRole.Admin) return true;
        if (string.IsNullOrWhiteSpace(targetRole)) return true;

        // Trimmed and upper-cased in the invariant culture, so " worker " matches. SELLER is read
        // as the manager audience, and an ADMIN category stays hidden from every role but the
        // administrator, who has already returned true.
        return targetRole.Trim().ToUpperInvariant() switch
        {
            "AGENT" or "EMPLOYEE" => role == UserRole.Employee,
            "WORKER" => role == UserRole.Worker,
            "SELLER" => role == UserRole.Manager,
            "MANAGER" => role == UserRole.Manager,
            "ADMIN" => false,
            _ => true
        };
    }

    /// <summary>Short human label for the audience of a category, for chips and headings.</summary>
    public static string? TargetRoleLabel(string? targetRole) =>
        string.IsNullOrWhiteSpace(targetRole)
            ? null
            : targetRole.Trim().ToUpperInvariant() switch
            {
                "AGENT" or "EMPLOYEE" => "агентам",
                "WORKER" => "бригаде",
                "SELLER" or "MANAGER" => "менеджерам",
                "ADMIN" => "администраторам",
                _ => targetRole.Trim()
            };

    /// <summary>The categories a user may see, ordered by their position and then name.</summary>
    public static IReadOnlyList<KbCategory> Visible(IEnumerable<KbCategory> categories, UserRole role) =>
        categories.Where(category => IsVisible(category.TargetRole, role))
                  .OrderBy(category => category.SortOrder)
                  .ThenBy(category => category.Name, StringComparer.CurrentCultureIgnoreCase)
                  .ToList();

    /// <summary>The articles of one category in one folder, ordered by their position.</summary>
    public static IReadOnlyList<KbArticle> ArticlesOf(IEnumerable<KbArticle> articles, long categoryId, long? folderId) =>
        articles.Where(article => article.CategoryId == categoryId && article.FolderId == folderId)
                .OrderBy(article => article.SortOrder)
                .ThenBy(article => article.Title, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

    /// <summary>The sub-folders of one category's folder, ordered by their position.</summary>
    public static IReadOnlyList<KbFolder> FoldersOf(IEnumerable<KbFolder> folders, long categoryId, long? parentFolderId) =>
        folders.Where(folder => folder.CategoryId == categoryId && folder.ParentFolderId == parentFolderId)
               .OrderBy(folder => folder.SortOrder)
               .ThenBy(folder => folder.Name, StringComparer.CurrentCultureIgnoreCase)
               .ToList();

    /// <summary>
    /// The read articles of a category. Progress left for a deleted article is not counted.
    /// </summary>
    public static KbCategoryProgress ProgressOf(long categoryId, IEnumerable<KbArticle> articles,
                                                IEnumerable<KbProgress> progress, string userId)
    {
        // Only articles still present in this category count, so a read mark left for a deleted or
        // moved article adds to neither the read count nor the total. An empty category yields 0
        // of 0.
        var ids = articles.Where(article => article.CategoryId == categoryId).Select(article => article.Id).ToHashSet();
        // Duplicate progress rows for one article would each be counted; ProgressId gives one key
        // per article and user to keep them single.
        var read = progress.Count(item => item.UserId == userId && item.IsRead && ids.Contains(item.ArticleId));

        // Arguments are the category, the articles read, then the articles in the category.
        return new KbCategoryProgress(categoryId, read, ids.Count);
    }

    /// <summary>The questions of an article, in test order.</summary>
    public static IReadOnlyList<KbQuizQuestion> QuestionsOf(IEnumerable<KbQuizQuestion> questions, long articleId) =>
        questions.Where(question => question.ArticleId == articleId)
                 .OrderBy(question => question.SortOrder)
                 .ThenBy(question => question.Id)
                 .ToList();

    /// <summary>
    /// The key of one user's progress on one article.
    /// </summary>
    public static string ProgressId(long articleId, string userId) =>
        articleId.ToString(CultureInfo.InvariantCulture) + "_" + userId;

    /// <summary>
    /// Whether an answer to a question holds the expected answer. A blank typed answer is wrong.
    /// </summary>
    public static bool IsCorrect(KbQuizQuestion question, KbAnswer answer)
    {
        // A null question or answer throws instead of grading as wrong.
        ArgumentNullException.ThrowIfNull(question);
        ArgumentNullException.ThrowIfNull(answer);

        // Any type other than the three named strings is graded as single choice: exactly one
        // selected index, equal to CorrectIndex. An empty or multi-index selection is wrong.
        return question.Type switch
        {
            "MULTI_CHOICE" => Mask(answer.SelectedIndexes) == question.CorrectIndex,
            "TEXT_INPUT" => !string.IsNullOrWhiteSpace(answer.Text) && string.Equals(
                answer.Text!.Trim(), question.CorrectText?.Trim(), StringComparison.CurrentCultureIgnoreCase),
            "ORDERING" => answer.Order is { Count: > 0 } &&
                          answer.Order.SequenceEqual(question.Options),
            _ => answer.SelectedIndexes.Count == 1 && answer.SelectedIndexes[0] == question.CorrectIndex
        };
    }

    /// <summary>
    /// The score for a test attempt: whole percent, rounded down; 0 when nothing was possible.
    /// </summary>
    /// <param name="correct">Marks earned.</param>
    /// <param name="total">Marks possible.</param>
    public static int Score(int correct, int total) =>
        total == 0 ? 0 : correct * 100 / total;

    /// <summary>Whether a score of a test attempt reaches <see cref="PassMark"/>.</summary>
    public static bool IsPassed(int score) => score >= PassMark;

    /// <summary>
    /// Each index sets bit (1 &lt;&lt; index), so {0, 2} gives 0b101 = 5; a repeated index adds
    /// nothing, and order of selection does not matter. The multi-choice key is this bit set stored
    /// in CorrectIndex, not a single index.
    /// </summary>
    private static int Mask(IEnumerable<int> indexes) => indexes.Aggregate(0, (accumulator, index) => accumulator | 1 << index);
}
