/*
 * Adds showcase fields to the partial ProductDraft: a kind string, a sort position, and four
 * salary Active flags that start true.
 */
namespace FuneralCRM.Domain.Catalog;

/// <summary>Карточка товара витрины.</summary>
public sealed partial record ProductDraft
{
    public string Kind { get; init; } = string.Empty;
    public long SortOrder { get; init; }
    public bool SalaryDriverActive { get; init; } = true;
    public bool SalaryBrigadeActive { get; init; } = true;
    public bool SalarySanitaryActive { get; init; } = true;
    public bool SalaryWorkerActive { get; init; } = true;
}
