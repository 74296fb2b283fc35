namespace FuneralCRM.Domain.Knowledge;

/// <summary>A reference-book category.</summary>
public sealed record KbCategory(
    long Id,
    string Name,
    string? Icon = null,
    string? TargetRole = null,
    int SortOrder = 0,
    DateTimeOffset UpdatedAt = default);
