namespace FuneralCRM.Domain.Catalog;

/// <summary>Карточка товара витрины.</summary>
public sealed record ProductDraft(long? Id, string Kind, long CategoryId, string Name, long UnitPrice,
    string? Description, long SortOrder)
{
    public long CostPrice { get; init; }
    public long SalaryDriverAmount { get; init; }
    /// <summary>
    /// Each salary line starts active; an inactive line keeps its amount, which Validate still
    /// requires to be non-negative.
    /// </summary>
    public bool SalaryDriverActive { get; init; } = true;
    public long SalaryBrigadeAmount { get; init; }
    public bool SalaryBrigadeActive { get; init; } = true;
    public long SalarySanitaryAmount { get; init; }
    public bool SalarySanitaryActive { get; init; } = true;
    public long SalaryWorkerAmount { get; init; }
    public bool SalaryWorkerActive { get; init; } = true;
}
