using FuneralCRM.Domain.Security;

namespace FuneralCRM.Domain.Catalog;

public static class CatalogRules
{
    /// <summary>Категория «Услуги» ритуальной компании (задокументированный id).</summary>
    public const long ServicesCategoryId = 1760881949284L;

    /// <summary>
    /// Категории без складского учёта по умолчанию (решение заказчика 2026-06-04):
    /// транспорт, траурные залы, услуги, флоретки для гробов, ограды. Переопределяется у категории.
    /// </summary>
    public static readonly IReadOnlySet<long> NonStockCategoryIds = new HashSet<long>
    {
        1760881949284, // Услуги
        1760881891524, // Ритуальный транспорт
        1760881803087, // Траурные залы
        1760881846695, // Флоретки для гробов
        1760881747664, // Ограды
    };

    public static bool IsServices(long categoryId) => categoryId == ServicesCategoryId;

    /// <summary>Категория без складского учёта по умолчанию.</summary>
    public static bool IsNonStock(long categoryId) => NonStockCategoryIds.Contains(categoryId);

    /// <summary>Товар ведётся на складе: у категории явный признак, иначе по дефолтному набору.</summary>
    public static bool IsStockTracked(long categoryId, bool? stockTracked) => stockTracked ?? !IsNonStock(categoryId);

    /// <summary>Рабочие не видят Услуги (заказчик 2026-05-28).</summary>
    public static bool IsVisibleTo(UserRole role, long categoryId) => role != UserRole.Worker || !IsServices(categoryId);
}
