namespace FuneralCRM.Application.CoreApi;

/// <summary>Детальные данные товара каталога.</summary>
public sealed record CoreDetailProduct(
    CoreCatalogRef Record,
    long CategoryId,
    string Name,
    long UnitPriceCents,
    long? CostPriceCents,
    string Unit,
    string Description,
    string CoverPath,
    long? SalaryDriverCents,
    long? SalaryBrigadeCents,
    long? SalarySanitaryCents,
    long? SalaryWorkerCents);

/// <summary>Детальные данные подкатегории.</summary>
public sealed record CoreDetailSubcategory(
    CoreCatalogRef Record,
    long CategoryId,
    string Name,
    string CoverPath,
    int? SortOrder);

/// <summary>Детальные данные группы типоразмеров.</summary>
public sealed record CoreDetailSizeGroup(CoreCatalogRef Record, string Name);

/// <summary>Детальные данные типоразмера.</summary>
public sealed record CoreDetailSizeOption(
    CoreCatalogRef Record,
    long GroupId,
    string Name,
    long? ExtraPriceCents);

/// <summary>Связь товар–подкатегория.</summary>
public sealed record CoreDetailProductSubcategory(CoreCatalogRef Record, long ProductId, long SubcategoryId);

/// <summary>Связь товар–группа типоразмеров.</summary>
public sealed record CoreDetailProductSizeGroup(CoreCatalogRef Record, long ProductId, long GroupId);
