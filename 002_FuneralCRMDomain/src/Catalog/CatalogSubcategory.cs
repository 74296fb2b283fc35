namespace FuneralCRM.Domain.Catalog;

/// <summary>
/// Подкатегория прайс-каталога. Подкатегории живут под родительской
/// <see cref="CatalogCategory"/> и образуют второй уровень дерева
/// каталога (категория → подкатегории → товары).
/// </summary>
public sealed record CatalogSubcategory(
    /// <summary>Локальный id подкатегории (PK таблицы catalog_subcategory).</summary>
    long Id,

    /// <summary>FK на <c>catalog_category.id</c>.</summary>
    long CategoryId,

    /// <summary>Имя подкатегории.</summary>
    string Name,

    /// <summary>
    /// URL картинки подкатегории. <c>null</c> означает «не задано».
    /// </summary>
    string? CoverUrl,

    /// <summary>
    /// Порядок внутри родительской категории.
    /// </summary>
    long SortOrder,

    /// <summary>
    /// Момент последнего изменения подкатегории.
    /// </summary>
    System.DateTimeOffset UpdatedAt);
