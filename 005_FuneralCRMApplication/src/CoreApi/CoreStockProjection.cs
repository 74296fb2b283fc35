using System.Globalization;
using System.Linq;

namespace FuneralCRM.Application.CoreApi;


/// <summary>Портативная строка складской выдачи: локальный идентификатор товара, поля для показа, серверное состояние и признак блокировки пополнения.</summary>
public sealed record CoreStockRow(
    long LocalId, string ProductId, string Name, string? CoverUrl,
    decimal Quantity, bool Tracked, int? Version, bool RestockBlocked,
    string? Unit = null);

/// <summary>
/// Проекция складских остатков каталога. Только чтение.
/// </summary>
public static class CoreStockProjection
{
    public const string WritePermission = "canManageCatalog";
    public const string NotTrackedMessage = "Сначала явно настройте складской учёт товара.";

    /// <summary>
    /// Складские строки снимка: товары вне сервисных и неучитываемых категорий, по названию без учёта регистра.
    /// <paramref name="outOfStockOnly"/> — только строки «Нет в наличии»; <paramref name="clearedOutOfStock"/> —
    /// id товаров, с которых признак «Нет в наличии» уже снят.
    /// </summary>
    public static IReadOnlyList<CoreStockRow> Rows(CoreCatalogSnapshot data, bool shortageOnly, string? query,
        bool outOfStockOnly = false, IReadOnlySet<string>? clearedOutOfStock = null)
    {
        // Categories are matched by their record LocalId against the product's CategoryId.
        // Products in a service category or one with tracking explicitly off are dropped.
        var nonStock = data.Categories.Where(c => c.IsService || c.StockTracked == false)
            .Select(c => c.Record.LocalId).ToHashSet();
        // A blank or null query disables the name filter.
        var text = (query ?? "").Trim();
        // The server OutOfStock value wins over the record flag. An id in clearedOutOfStock always
        // clears the block, so the sheet reflects an update before a new snapshot arrives.
        return data.Products
            .Where(p => !nonStock.Contains(p.CategoryId))
            .Select(p => new CoreStockRow(
                p.Record.LocalId,
                p.Record.Id,
                p.Record.Name ?? "",
                p.Record.Text("coverUri"),
                p.InventoryQuantity ?? 0m,
                p.InventoryTracked ?? false,
                p.InventoryVersion,
                (p.OutOfStock ?? p.Record.Flag("restockBlocked")) && (clearedOutOfStock == null || !clearedOutOfStock.Contains(p.Record.Id)),
                p.Record.Text("unit")))
            .Where(r => !shortageOnly || r.Tracked && r.Quantity <= 0m && !r.RestockBlocked)
            .Where(r => !outOfStockOnly || CoreStockLabels.IsOut(r))
            .Where(r => text.Length == 0 || r.Name.Contains(text, StringComparison.CurrentCultureIgnoreCase))
            .OrderBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(r => r.ProductId, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>Товары с выключенным пополнением или недостачей — критические строки.</summary>
    public static bool IsCritical(CoreStockRow row) => CoreStockLabels.IsOut(row);

    /// <summary>Экспортное количество: без служебных нулей, с запятой.</summary>
    public static string QuantityText(decimal value) =>
        value.ToString("0.###", CultureInfo.InvariantCulture).Replace('.', ',');
}

/// <summary>Русские подписи складской выдачи: нейтральный термин, чип каталога, строка и экраны.</summary>
public static class CoreStockLabels
{
    /// <summary>Каноническая подпись плитки каталога и подзаголовка карточки.</summary>
    public const string Chip = "Нет в наличии";
    /// <summary>Служебная причина строки, которую владелец запретил пополнять.</summary>
    public const string HiddenCaption = "Не показывается в каталоге";
    /// <summary>Пустое состояние листа «Нет в наличии», когда ни одна строка не выполняет предикат.</summary>
    public const string AllInStock = "Все товары в наличии";
    /// <summary>Пустое состояние экрана простое «Ничего не найдено».</summary>
    public const string NotFound = "Ничего не найдено";
    /// <summary>Пустое состояние листа «Нулевые и отрицательные остатки» вне поиска.</summary>
    public const string NoShortage = "Нулевых и отрицательных остатков нет";
    /// <summary>Заголовок обязательного подтверждения отрицательного остатка.</summary>
    public const string ConfirmTitle = "Нет в наличии?";
    /// <summary>Сообщение подтверждения отрицательного остатка.</summary>
    public const string ConfirmMessage = "Товар временно пропадёт из каталога, пока вы не увеличите его количество.";
    /// <summary>Критический красный цвет.</summary>
    public const string CriticalHex = "#B3261E";

    /// <summary>Строка считается «Нет в наличии»: количество не выше нуля или запрет пополнения.</summary>
    public static bool IsOut(CoreStockRow row) =>
        row.RestockBlocked || (row.Tracked && row.Quantity <= 0m);

    /// <summary>Число таких строк среди уже спроецированных видимых строк.</summary>
    public static int OutCount(IEnumerable<CoreStockRow> rows) => rows.Count(IsOut);

    /// <summary>Чип каталога: базовый термин и число только при ненулевом числе, без подписи счётчика.</summary>
    public static string ChipTitle(int count) =>
        count <= 0 ? Chip : $"{Chip} ({count})";

    /// <summary>Чип каталога из того же снимка, что ведёт лист — id из ответа обновления уже вычтены.</summary>
    public static string ChipTitle(CoreCatalogSnapshot data, IReadOnlySet<string>? clearedOutOfStock = null) =>
        ChipTitle(OutCount(CoreStockProjection.Rows(
            data, shortageOnly: false, query: null, outOfStockOnly: false, clearedOutOfStock: clearedOutOfStock)));

    /// <summary>Подзаголовок карточки листа: признак запрета важнее состояния «Нет в наличии».</summary>
    public static string? RowCaption(CoreStockRow row) =>
        row.RestockBlocked ? HiddenCaption : (IsOut(row) ? Chip : null);

    /// <summary>Поясняющая строка: количество остатка и единица без служебных нулей.</summary>
    public static string QuantityLine(CoreStockRow row) =>
        "В наличии: " + CoreStockProjection.QuantityText(row.Quantity) + " "
            + (string.IsNullOrWhiteSpace(row.Unit) ? "шт" : row.Unit.Trim());

    /// <summary>
    /// Пустое состояние листа. Без поиска: «Все товары в наличии» отдельно от недостачи и строки
    /// «Ничего не найдено», чтобы сообщение соответствовало активному предикату.
    /// </summary>
    public static string EmptyMessage(bool shortageOnly, bool outOfStockOnly, string? query)
    {
        // The search takes priority, so a query with no hits always shows NotFound whichever
        // filter is active.
        if (!string.IsNullOrWhiteSpace(query)) return NotFound;
        // outOfStockOnly is checked before shortageOnly when both are set.
        return outOfStockOnly ? AllInStock : (shortageOnly ? NoShortage : NotFound);
    }
}

/// <summary>Три первые строки недостачи на домашнем экране складской выдачи.</summary>
public static class CoreHomeStockPreview
{
    /// <summary>
    /// The home preview never shows more than this many rows.
    /// </summary>
    public const int Limit = 3;
    public const string Title = "Остатки на складе";
    public const string SeeAll = "Смотреть все";
    public const string Empty = "Дефицита нет";

    /// <summary>Домашний экран показывает первые три строки недостачи: сначала наименьший остаток.</summary>
    public static IReadOnlyList<CoreStockRow> Pick(IEnumerable<CoreStockRow> rows) =>
        rows.Where(r => r.Tracked && r.Quantity <= 0m && !r.RestockBlocked)
            .OrderBy(r => r.Quantity)
            .ThenBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(r => r.ProductId, StringComparer.Ordinal)
            .Take(Limit)
            .ToArray();

    /// <summary>Домашний экран открывает тот же предикат, что лист недостачи при пустом поиске.</summary>
    public static IReadOnlyList<CoreStockRow> Pick(CoreCatalogSnapshot data) =>
        Pick(CoreStockProjection.Rows(data, shortageOnly: true, query: null));

    /// <summary>Только существующей видимой строке разрешено открыть лист склада.</summary>
    public static bool OpensShortage(CoreCatalogSnapshot data, long localId) =>
        CoreStockProjection.Rows(data, shortageOnly: true, query: null).Any(r => r.LocalId == localId);
}
