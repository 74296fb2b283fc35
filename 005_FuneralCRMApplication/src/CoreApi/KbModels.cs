/*
 * Declares immutable records for knowledge-base articles, contacts and places; each has an id, a
 * category, an optional folder, a sort order and a version that is 0 when omitted.
 */
namespace FuneralCRM.Application.CoreApi;

/// <summary>
/// Record equality compares FileIds by reference, so two articles listing the same ids in separate
/// lists are unequal.
/// </summary>
public sealed record CoreKbArticle(
    string Id,
    string CategoryId,
    string? FolderId,
    string? Title,
    string? Content,
    string? Type,
    string? VideoUrl,
    string? Phone,
    bool IsTraining,
    IReadOnlyList<string> FileIds,
    long SortOrder,
    long Version = 0);

public sealed record CoreKbContact(
    string Id,
    string Name,
    string CategoryId,
    string? FolderId,
    string? Position,
    string? Phone,
    string? Note,
    long SortOrder,
    long Version = 0);

public sealed record CoreKbPlace(
    string Id,
    string Name,
    string CategoryId,
    string? FolderId,
    string? Address,
    string? Phone,
    string? Cabinet,
    string? EmployeeName,
    string? Note,
    long SortOrder,
    long Version = 0);
