/*
 * Lays out the catalog showcase. LayoutKey matches a category name to a themed slot by searching
 * the NormalizeName result for fixed phrases. Build fills a fixed sequence of themed rows, and
 * each category is placed at most once. Rows whose slots all lack a category are dropped. Every
 * category left over, whether it has no key or is a second category with a key already used, is
 * then paired into rows of Half cards in the order it came in.
 */
using System.Text;

namespace FuneralCRM.Domain.Catalog;

/// <summary>Токен ширины карточки витрины.</summary>
public enum CatalogCardStyle { Hero, Wide, Feature, Half, Compact }

/// <summary>Ячейка тематического ряда. Категория может отсутствовать в БД — такую ячейку пропускают.</summary>
public sealed record CatalogLayoutCell(CatalogCategory Category, CatalogCardStyle Style, double Weight);

/// <summary>Ряд тематического ряда витрины (порядок — левее первый).</summary>
public sealed record CatalogLayoutRow(IReadOnlyList<CatalogLayoutCell> Cells);

public static class CatalogLayout
{
    /// <summary>Ключ типовой ячейки тематического ряда по имени категории (<see langword="null"/> — идёт в «обычные карточки»).</summary>
    public static string? LayoutKey(string name)
    {
        // Checks are substring matches tested top to bottom, and the first hit wins. For example,
        // "Кресты деревянные" yields "crosses".
        var n = NormalizeName(name);
        if (n.Contains("гробы", StringComparison.Ordinal)) return "coffins";
        if (n.Contains("кресты", StringComparison.Ordinal)) return "crosses";
        if (n.Contains("ритуальные принадлежности", StringComparison.Ordinal)) return "ritual_accessories";
        if (n.Contains("венки из искусственных", StringComparison.Ordinal)) return "artificial_wreaths";
        if (n.Contains("корзины из искусственных", StringComparison.Ordinal)) return "artificial_baskets";
        if (n.Contains("ритуальная одежда", StringComparison.Ordinal)) return "ritual_clothing";
        if (n.Contains("лампады", StringComparison.Ordinal)) return "lamps";
        if (n.Contains("прочее", StringComparison.Ordinal)) return "misc";
        if (n.Contains("услуги", StringComparison.Ordinal)) return "services";
        if (n.Contains("ритуальный транспорт", StringComparison.Ordinal)) return "transport";
        if (n.Contains("траурные залы", StringComparison.Ordinal)) return "halls";
        if (n.Contains("венки из живых", StringComparison.Ordinal)) return "fresh_wreaths";
        if (n.Contains("флоретки", StringComparison.Ordinal)) return "coffin_florals";
        if (n.Contains("ограды", StringComparison.Ordinal)) return "fences";
        return null;
    }

    /// <summary>Нормализация имени: нижний регистр, ё=е, схлопывание пробелов.</summary>
    public static string NormalizeName(string name)
    {
        // Lowering happens first, so an uppercase Ё becomes ё and is then replaced with е.
        var lower = (name ?? string.Empty).ToLowerInvariant().Replace('ё', 'е');
        var sb = new StringBuilder(lower.Length);
        var gap = false;
        foreach (var ch in lower)
        {
            var space = char.IsWhiteSpace(ch);
            // A run of any whitespace, including tabs and newlines, becomes one space. The final
            // Trim removes the single space left at either end, so "  Траурные   Залы " becomes
            // "траурные залы".
            if (space) { if (!gap) sb.Append(' '); }
            else sb.Append(ch);
            gap = space;
        }
        return sb.ToString().Trim();
    }

    /// <summary>Тематический ряд: сетка фиксирована, <b>категории в ячейках уникальны</b> (первое вхождение имени).</summary>
    public static IReadOnlyList<CatalogLayoutRow> Build(IReadOnlyList<CatalogCategory> categories)
    {
        var used = new HashSet<long>();
        // Takes the first category in input order that is still unused and has this key, then
        // marks it used so later slots cannot take it again. Returns null when there is none.
        CatalogLayoutCell? Cell(string key, CatalogCardStyle style, double weight = 1)
        {
            var category = categories.FirstOrDefault(item => !used.Contains(item.Id) && LayoutKey(item.Name) == key);
            if (category is null) return null;
            used.Add(category.Id);
            return new CatalogLayoutCell(category, style, weight);
        }

        var rows = new List<CatalogLayoutRow>();
        // Missing cells are dropped and the others keep their weights. For example, without
        // ritual_accessories the crosses cell stands alone with 0.62. A row with no cells at all
        // is omitted.
        void Row(params CatalogLayoutCell?[] cells)
        {
            var present = cells.OfType<CatalogLayoutCell>().ToArray();
            if (present.Length > 0) rows.Add(new CatalogLayoutRow(present));
        }

        Row(Cell("coffins", CatalogCardStyle.Hero));
        Row(Cell("crosses", CatalogCardStyle.Feature, 0.62), Cell("ritual_accessories", CatalogCardStyle.Feature, 0.38));
        Row(Cell("artificial_wreaths", CatalogCardStyle.Compact), Cell("misc", CatalogCardStyle.Compact), Cell("ritual_clothing", CatalogCardStyle.Compact));
        Row(Cell("services", CatalogCardStyle.Wide));
        Row(Cell("transport", CatalogCardStyle.Half), Cell("halls", CatalogCardStyle.Half));
        Row(Cell("lamps", CatalogCardStyle.Compact), Cell("artificial_baskets", CatalogCardStyle.Compact), Cell("fences", CatalogCardStyle.Compact));
        Row(Cell("fresh_wreaths", CatalogCardStyle.Half), Cell("coffin_florals", CatalogCardStyle.Half));

        // Leftovers are paired in input order, and the last row may hold one card. For example,
        // five leftovers give rows of 2, 2 and 1.
        foreach (var chunk in categories.Where(item => !used.Contains(item.Id)).Chunk(2))
        {
            rows.Add(new CatalogLayoutRow(chunk.Select(item => new CatalogLayoutCell(item, CatalogCardStyle.Half, 1)).ToArray()));
        }
        return rows;
    }
}
