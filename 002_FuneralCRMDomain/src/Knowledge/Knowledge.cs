/*
 * Defines the string codes used for reference-base article types and quiz question types, each
 * with a helper that maps a code to a Russian display title. Also defines immutable records for
 * category progress, contact cards and cemetery places, plus a snapshot that bundles the whole
 * reference base with a manager's progress and a UTC sync time.
 */
namespace FuneralCRM.Domain.Knowledge;

/// <summary>Типы статей справочника.</summary>
public static class KbArticleTypes
{
    public const string Text = "TEXT";
    public const string Video = "VIDEO";
    public const string Contact = "CONTACT";
    public const string Test = "TEST";

    /// <summary>
    /// Text has no arm of its own, so it and any unknown or null code fall to the default article
    /// label.
    /// </summary>
    public static string Title(string type) => type switch
    {
        Video => "Видео",
        Contact => "Контакт",
        Test => "Тест",
        _ => "Статья",
    };
}

/// <summary>Типы вопросов теста.</summary>
public static class KbQuestionTypes
{
    public const string SingleChoice = "SINGLE_CHOICE";
    public const string MultiChoice = "MULTI_CHOICE";
    public const string TextInput = "TEXT_INPUT";
    public const string TrueFalse = "TRUE_FALSE";
    public const string Ordering = "ORDERING";
    public const string Matching = "MATCHING";

    /// <summary>
    /// SingleChoice and any unrecognised code share the default single-choice label.
    /// </summary>
    public static string Title(string type) => type switch
    {
        MultiChoice => "Выберите несколько",
        TextInput => "Введите ответ",
        TrueFalse => "Верно или неверно",
        Ordering => "Расставьте по порядку",
        Matching => "Сопоставьте",
        _ => "Выберите один",
    };
}

/// <summary>Какая часть раздела уже закрыта: для строки каталога.</summary>
public sealed record KbCategoryProgress(long CategoryId, int Read, int Total)
{
    /// <summary>
    /// Integer division truncates, so 2 read of 3 gives 200/3 = 66; an empty category (Total 0)
    /// reports 0 rather than dividing by zero.
    /// </summary>
    public int Percent => Total == 0 ? 0 : Read * 100 / Total;
}

/// <summary>Контакт-визитка. Всё, кроме ФИО, необязательно.</summary>
public sealed record KbContact(long Id, string Name, long? CategoryId, long? FolderId, string Position, string Phone, string Note, int SortOrder = 0);

/// <summary>Кладбище в иерархии справочника.</summary>
public sealed record KbPlace(long Id, long CategoryId, long? FolderId, string Name, string Address, string Phone, string Cabinet, string EmployeeName, string Note, int SortOrder = 0);

/// <summary>Весь справочник сразу и с ним прогресс менеджера.</summary>
public sealed record KnowledgeSnapshot(
    IReadOnlyList<KbCategory> Categories,
    IReadOnlyList<KbFolder> Folders,
    IReadOnlyList<KbArticle> Articles,
    IReadOnlyList<KbQuizQuestion> Questions,
    IReadOnlyList<KbProgress> Progress,
    IReadOnlyList<KbContact> Contacts,
    IReadOnlyList<KbPlace> Places,
    DateTimeOffset SynchronizedAtUtc);
