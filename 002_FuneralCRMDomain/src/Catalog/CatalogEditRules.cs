/*
 * Validates product, category and subcategory drafts before saving, and converts money between
 * typed text and whole kopecks. Each Validate returns the first failing rule's message, or null
 * when the draft passes. SubcategoryDiff and LinkId support saving a product's subcategory links:
 * the first works out which links to add and which to delete, the second builds each link's id.
 */
using System.Globalization;

namespace FuneralCRM.Domain.Catalog;

public static class CatalogEditRules
{
    public static bool IsValidName(string name) => !string.IsNullOrWhiteSpace(name);

    /// <summary>
    /// Checks run in a fixed order, so a draft with several problems reports only the first one,
    /// the name before the category.
    /// </summary>
    public static string? Validate(ProductDraft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        if (!IsValidName(draft.Name)) return "Укажите название товара.";
        if (draft.CategoryId <= 0) return "Товар должен принадлежать категории.";
        // A null price matches no pattern and passes, so only a value actually set below zero is
        // rejected.
        if (draft.UnitPrice is < 0) return "Цена не может быть отрицательной.";
        if (draft.CostPrice is < 0) return "Себестоимость не может быть отрицательной.";
        if (draft.SalaryDriverAmount is < 0 || draft.SalaryBrigadeAmount is < 0
            || draft.SalarySanitaryAmount is < 0 || draft.SalaryWorkerAmount is < 0)
            return "Зарплатные суммы не могут быть отрицательными.";
        return null;
    }

    public static string? Validate(CategoryDraft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        return IsValidName(draft.Name) ? null : "Укажите название категории.";
    }

    public static string? Validate(SubcategoryDraft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        if (!IsValidName(draft.Name)) return "Укажите название подкатегории.";
        if (draft.CategoryId <= 0) return "Подкатегория должна принадлежать категории.";
        return null;
    }

    /// <summary>«1 380,00» / «1380» → копейки. Пробелы и запятая допустимы; пустое = 0.</summary>
    public static long? ParseMoney(string? text)
    {
        // Commas become dots and inner ASCII spaces are dropped, so "1 380,00" becomes "1380.00".
        // Input that mixes separators, such as "1,380.00", becomes "1.380.00", fails to parse and
        // returns null.
        var t = (text ?? string.Empty).Trim().Replace(',', '.').Replace(" ", string.Empty);
        if (t.Length == 0) return 0L;
        if (!decimal.TryParse(t, NumberStyles.Number, CultureInfo.InvariantCulture, out var rub)) return null;
        // Fractions of a kopeck round away from zero, so "1.005" gives 100.5 and then 101.
        return (long)Math.Round(rub * 100, MidpointRounding.AwayFromZero);
    }

    /// <summary>Копейки → текст поля: 138000 → «1380», 12 305 → «123.05».</summary>
    public static string MoneyInput(long kopecks) => ((decimal)kopecks / 100).ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>Что добавить и что снять при сохранении набора подкатегорий товара (п. 9.2).</summary>
    public static (IReadOnlyList<long> Add, IReadOnlyList<long> Remove) SubcategoryDiff(
        IEnumerable<long> current, IEnumerable<long> wanted)
    {
        // Both inputs are turned into sets, so duplicates collapse. For example, current {1,2} and
        // wanted {2,3} give Add [3] and Remove [1].
        var was = current.ToHashSet();
        var now = wanted.ToHashSet();
        return (now.Except(was).ToArray(), was.Except(now).ToArray());
    }

    /// <summary>Id сущности связи товара и подкатегории = «ИД_ИД».</summary>
    public static string LinkId(long productId, long subcategoryId)
        => $"{productId.ToString(CultureInfo.InvariantCulture)}_{subcategoryId.ToString(CultureInfo.InvariantCulture)}";
}

public sealed record SubcategoryDraft(long? Id, long CategoryId, string Name, long SortOrder = 0);
