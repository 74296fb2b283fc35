namespace FuneralCRM.Domain.Home;

/// <summary>An order task, shaped for the home dashboard.</summary>
public sealed record HomeTask(
    long Id,
    long OrderId,
    string Type,
    string Title,
    string Status,
    string? Assignee,
    DateTimeOffset? DueAt,
    string? Notes);

/// <summary>One product running low, shaped for the home dashboard.</summary>
public sealed record HomeStockItem(
    long ProductId,
    string Name,
    string? CoverUrl,
    int Quantity,
    bool RestockBlocked);
