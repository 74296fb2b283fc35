/*
 * Holds the knowledge-base data shapes, the helpers that turn a snapshot into display text and
 * search results, and the command built when a draft is saved or deleted. CoreKnowledgeRules reads
 * a CoreKnowledgeSnapshot: it counts materials per category, picks an image key and subtitle by
 * matching Russian word stems in the normalized category name, and filters articles and contacts
 * by a normalized query. CoreKnowledgeCommand freezes a draft copy and its JSON body at creation,
 * and Matches compares commands by a fingerprint instead of by identity.
 */
using System.Text.Json.Nodes;

namespace FuneralCRM.Application.CoreApi;

public sealed record CoreKbQuestion(string Id, string ArticleId, string Question, string Type, IReadOnlyList<string> Options, int? CorrectIndex, string CorrectText, long SortOrder, long Version = 0);

public sealed record CoreKnowledgeSnapshot(
    IReadOnlyList<CoreKbCategory> Categories,
    IReadOnlyList<CoreKbFolder> Folders,
    IReadOnlyList<CoreKbArticle> Articles,
    IReadOnlyList<CoreKbContact> Contacts,
    IReadOnlyList<CoreKbPlace> Places,
    IReadOnlyList<CoreKbQuestion>? QuestionRows = null)
{
    /// <summary>
    /// Callers always get a list: a null QuestionRows becomes an empty one.
    /// </summary>
    public IReadOnlyList<CoreKbQuestion> Questions => QuestionRows ?? [];
}

public static class CoreKnowledgeRules
{
    /// <summary>
    /// Null becomes empty, then the text is trimmed, lowercased with Russian casing rules and ё
    /// folded to е, so "  Ёлка " and "елка" compare equal.
    /// </summary>
    public static string Normalize(string? text) => (text ?? "").Trim().ToLower(System.Globalization.CultureInfo.GetCultureInfo("ru-RU")).Replace('ё', 'е');

    /// <summary>
    /// Rules are tried in order and the first stem found anywhere in the name wins, so a name
    /// containing both "морг" and "кладби" gets the morgue image.
    /// </summary>
    public static string CategoryImage(string name)
    {
        var t = Normalize(name);
        if (new[] { "морг" }.Any(t.Contains)) return "kb_category_morgues";
        if (new[] { "помин", "стол", "кафе" }.Any(t.Contains)) return "kb_category_memorial_tables";
        if (new[] { "рвд", "ровд", "роск", "милиц", "полици" }.Any(t.Contains)) return "kb_category_rvd";
        if (new[] { "свящ", "церк", "храм", "батюш" }.Any(t.Contains)) return "kb_category_priests";
        if (new[] { "сель", "совет", "исполком" }.Any(t.Contains)) return "kb_category_village_councils";
        if (new[] { "розк", "рзаг", "загс", "регистра", "свидетельств" }.Any(t.Contains)) return "kb_category_registry";
        if (new[] { "кладби", "захорон" }.Any(t.Contains)) return "kb_category_cemetery";
        if (new[] { "контакт", "телефон" }.Any(t.Contains)) return "kb_category_contacts";
        if (new[] { "польз", "инструк", "руковод", "регламент" }.Any(t.Contains)) return "kb_category_guide";
        return "kb_category_knowledge";
    }

    /// <summary>
    /// The stem lists mostly mirror CategoryImage but not fully: "полици", "регистра",
    /// "свидетельств" and "регламент" are absent here, so a name matched only by those gets the
    /// default subtitle.
    /// </summary>
    public static string CategorySubtitle(string name)
    {
        var t = Normalize(name);
        if (new[] { "морг" }.Any(t.Contains)) return "Адреса, телефоны и порядок работы";
        if (new[] { "помин", "стол", "кафе" }.Any(t.Contains)) return "Поминальные места и контакты";
        if (new[] { "рвд", "ровд", "роск", "милиц" }.Any(t.Contains)) return "Документы и взаимодействие с РВД";
        if (new[] { "свящ", "церк", "храм", "батюш" }.Any(t.Contains)) return "Контакты, правила и порядок обряда";
        if (new[] { "сель", "совет", "исполком" }.Any(t.Contains)) return "Администрации, справки и контакты";
        if (new[] { "розк", "рзаг", "загс" }.Any(t.Contains)) return "Справки, свидетельства и документы";
        if (new[] { "кладби", "захорон" }.Any(t.Contains)) return "Кладбища, участки и организации";
        if (new[] { "контакт", "телефон" }.Any(t.Contains)) return "Телефоны и ответственные лица";
        if (new[] { "польз", "инструк", "руковод" }.Any(t.Contains)) return "Инструкции по работе в приложении";
        return "Материалы, контакты и регламенты";
    }

    /// <summary>
    /// Only articles, places and contacts are counted; folders and questions are not.
    /// </summary>
    public static int Materials(CoreKnowledgeSnapshot kb, string categoryId) => kb.Articles.Count(a => a.CategoryId == categoryId) + kb.Places.Count(p => p.CategoryId == categoryId) + kb.Contacts.Count(c => c.CategoryId == categoryId);

    public static string MaterialsLabel(int n)
    {
        int c1 = n % 10, c2 = n % 100;
        // Russian plural choice: last digit 1 except 11 gives the singular, last digit 2–4 outside
        // 12–14 gives the few-form, everything else the many-form; 21 → материал, 22 → материала,
        // 12 → материалов, 25 → материалов.
        var w = c1 == 1 && c2 != 11 ? "материал" : c1 is >= 2 and <= 4 && c2 is < 12 or > 14 ? "материала" : "материалов";
        return $"{n} {w}";
    }

    public static string SectionsLabel(int n)
    {
        int c1 = n % 10, c2 = n % 100;
        // Same plural rules as MaterialsLabel, applied to the word for sections.
        var w = c1 == 1 && c2 != 11 ? "раздел" : c1 is >= 2 and <= 4 && c2 is < 12 or > 14 ? "раздела" : "разделов";
        return $"{n} {w}";
    }

    /// <summary>
    /// Any type string not listed, including unknown ones, is shown as an article.
    /// </summary>
    public static string ArticleType(string type) => type switch { "TEST" => "Тест", "VIDEO" => "Видео", "CONTACT" => "Контакт", _ => "Статья" };

    public static IReadOnlyList<CoreKbArticle> SearchArticles(CoreKnowledgeSnapshot kb, string query)
    {
        var q = Normalize(query);
        // A blank query returns nothing rather than every article; matches on title or content are
        // ordered by SortOrder, then title by current culture.
        return q.Length == 0 ? [] : kb.Articles
            .Where(a => Normalize(a.Title).Contains(q) || Normalize(a.Content).Contains(q))
            .OrderBy(a => a.SortOrder)
            .ThenBy(a => a.Title, StringComparer.CurrentCulture)
            .ToArray();
    }

    public static IReadOnlyList<CoreKbContact> SearchContacts(CoreKnowledgeSnapshot kb, string query)
    {
        var q = Normalize(query);
        // Phone and note text are searched too, so typing part of a number finds the contact.
        return q.Length == 0 ? [] : kb.Contacts
            .Where(c => Normalize(c.Name).Contains(q) || Normalize(c.Position).Contains(q) || Normalize(c.Phone).Contains(q) || Normalize(c.Note).Contains(q))
            .OrderBy(c => c.SortOrder)
            .ToArray();
    }

    /// <summary>
    /// Only absolute https addresses pass; http, relative or unparsable input yields null.
    /// </summary>
    public static Uri? VideoUri(string? url) => Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps ? uri : null;

    /// <summary>
    /// Several numbers are stored one per line; "a\n\n b " becomes ["a", "b"].
    /// </summary>
    public static IReadOnlyList<string> Phones(string? phone) => (phone ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}

public sealed record CoreKnowledgeCommand(string CommandId, CoreKnowledgeDraft Draft, bool Delete, string Body, bool Attempted = true)
{
    /// <summary>
    /// For deletes the data is left out, so two deletes of the same kind, id and version
    /// fingerprint alike whatever the draft holds.
    /// </summary>
    public static string Fingerprint(CoreKnowledgeDraft draft, bool delete) => System.Text.Json.JsonSerializer.Serialize(new { delete, draft.Kind, draft.Id, draft.Version, data = delete ? null : draft.Data });

    /// <summary>
    /// Commands start with Attempted false, unlike the record's default of true, and the body
    /// carries a fresh GUID command id plus the version, and the copied data only when not
    /// deleting.
    /// </summary>
    public static CoreKnowledgeCommand Create(CoreKnowledgeDraft draft, bool delete)
    {
        var id = Guid.NewGuid().ToString();
        var copy = draft.Copy();
        var body = delete ? System.Text.Json.JsonSerializer.Serialize(new { commandId = id, version = draft.Version }) : System.Text.Json.JsonSerializer.Serialize(new { commandId = id, version = draft.Version, data = copy.Data });
        return new CoreKnowledgeCommand(id, copy, delete, body, false);
    }

    /// <summary>
    /// CommandId, Body and Attempted are ignored, so a repeated edit with identical content matches
    /// an earlier queued command.
    /// </summary>
    public bool Matches(CoreKnowledgeCommand other) => Fingerprint(Draft, Delete) == Fingerprint(other.Draft, other.Delete);
}
