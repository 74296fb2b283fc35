namespace FuneralCRM.Application.CoreApi;

/// <summary>Mirrors <c>KbCategoryResponse</c> (<c>id</c>, <c>name</c>,
/// <c>targetRole</c>, <c>sortOrder</c>, <c>version</c>, <c>icon</c>).</summary>
public sealed record CoreKbCategory(
    string Id,
    string Name,
    string TargetRole,
    long SortOrder,
    long Version = 0,
    string? Icon = null);

/// <summary>Mirrors <c>KbFolderResponse</c> (<c>id</c>, <c>name</c>,
/// <c>categoryId</c>, <c>parentFolderId</c>, <c>sortOrder</c>, <c>version</c>);
/// <c>ParentFolderId</c> is null for a root-level folder.</summary>
public sealed record CoreKbFolder(
    string Id,
    string Name,
    string CategoryId,
    string? ParentFolderId,
    long SortOrder,
    long Version = 0);
