namespace FuneralCRM.Domain.Catalog;

/// <summary>Подкатегория по умолчанию (решение 2026-05-31): витрина открывается на «Стандартный».</summary>
public static class CatalogDefaultSubcategory
{
    /// <summary>Id подкатегории «Стандартный» категории «Гробы»; в остальных категориях — стартовых нет.</summary>
    public static long? Pick(string categoryName, IEnumerable<CatalogSubcategory> subcategories)
    {
        // Only categories whose name maps to the coffins layout key get a default subcategory.
        if (CatalogLayout.LayoutKey(categoryName) != "coffins") return null;
        // The comparison trims and ignores case, so " стандартный " matches; with several matches
        // the first in sequence wins, and none yields null.
        return subcategories.FirstOrDefault(s => string.Equals(s.Name.Trim().Replace('ё', 'е'), "Стандартный", StringComparison.OrdinalIgnoreCase))?.Id;
    }
}
