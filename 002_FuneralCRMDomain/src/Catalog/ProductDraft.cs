namespace FuneralCRM.Domain.Catalog;

/// <summary>
/// Prices and salary amounts are whole numbers; a null Id marks a product not yet saved.
/// </summary>
public sealed partial record ProductDraft(
    long? Id,
    long CategoryId,
    string Name,
    long UnitPrice,
    long CostPrice,
    string Unit,
    string Description,
    long SalaryDriverAmount = 0,
    long SalaryBrigadeAmount = 0,
    long SalarySanitaryAmount = 0,
    long SalaryWorkerAmount = 0,
    bool ExcludeFromSalaryPercent = false,
    IReadOnlyList<long>? SubcategoryIds = null,
    DateTimeOffset? CreatedAt = null);
