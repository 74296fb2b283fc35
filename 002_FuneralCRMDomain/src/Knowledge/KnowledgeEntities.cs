using System;
using System.Collections.Generic;

namespace FuneralCRM.Domain.Knowledge;

/// <summary>Папка внутри категории KB.</summary>
public sealed record KbFolder(
    long Id,
    long CategoryId,
    long? ParentFolderId,
    string Name,
    int SortOrder = 0);

/// <summary>Статья KB.</summary>
public sealed record KbArticle(
    long Id,
    long CategoryId,
    long? FolderId,
    string Title,
    string Content,
    string Type = "TEXT",
    string? VideoUrl = null,
    string? Phone = null,
    bool IsTraining = false,
    int SortOrder = 0);

/// <summary>Вопрос теста.</summary>
public sealed record KbQuizQuestion(
    long Id,
    long ArticleId,
    string Question,
    string Type,
    IReadOnlyList<string> Options,
    int CorrectIndex,
    string CorrectText,
    int SortOrder = 0);

/// <summary>Прогресс сотрудника по статье.</summary>
public sealed record KbProgress(
    long ArticleId,
    string UserId,
    bool IsRead = false,
    bool QuizPassed = false,
    int? QuizScore = null,
    DateTimeOffset? ReadAt = null,
    DateTimeOffset? QuizPassedAt = null);
