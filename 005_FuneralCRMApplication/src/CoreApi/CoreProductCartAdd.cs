using System.Globalization;

namespace FuneralCRM.Application.CoreApi;

/// <summary>
/// Adding a catalog product to the current unfrozen order cart from
/// the office detail screen or the list quick-add action.
/// </summary>
public static class CoreProductCartAdd
{
    /// <summary>
    /// These strings are shown to users as they stand; the add-failure messages below are likewise
    /// user-facing Russian text.
    /// </summary>
    public const string Added = "Добавлено в корзину";
    public const string GoToCart = "Перейти в корзину";
    public const string AddButton = "Добавить в корзину";
    public const string Adding = "Добавляем…";
    public const string QuickAdd = "В корзину";
    public const string NoteLabel = "Заметка к товару";
    public const string NotePlaceholder = "Введите заметку…";
    public const int NoteMaxLength = 4000;

    public const decimal MaxQuantity = 999m;

    /// <summary>
    /// Strict textbox parse. Whitespace is dropped and a comma counts as the decimal point;
    /// signs and other characters are invalid. The value is then normalized against the
    /// quantity limits.
    /// </summary>
    public static decimal ParseQuantity(string? text)
    {
        // Dropping all whitespace lets "1 000" or " 2 " parse; the comma swap accepts a
        // Russian-style decimal separator such as "1,5".
        var compact = new string((text ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray())
            .Replace(',', '.');
        // AllowDecimalPoint alone rejects signs, exponents and thousands separators, so "-1" or
        // "1e2" fail here rather than being normalized.
        if (!decimal.TryParse(
                compact,
                NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture,
                out var qty))
        {
            throw new CoreApiException("invalid_quantity");
        }

        // Range and precision checks are left to CoreQuantity.Normalize against the 999 cap.
        return CoreQuantity.Normalize(qty, false, MaxQuantity);
    }

    /// <summary>
    /// ±1 step with clamping to 1..999. Text that does not parse as a valid quantity
    /// counts as 1 before the step is applied.
    /// </summary>
    public static string Step(string? text, int delta)
    {
        decimal current;
        try
        {
            current = ParseQuantity(text);
        }
        catch (CoreApiException)
        {
            // An unparsable or out-of-range box resets to 1 before stepping, so "abc" with +1
            // becomes "2".
            current = 1m;
        }

        // For example 999 + 1 stays 999 and 1 - 1 stays 1.
        return Format(Math.Clamp(current + delta, 1m, MaxQuantity));
    }

    /// <summary>Trailing-zero trimmed display/wire form: 1, 1.5, 0.75.</summary>
    public static string Format(decimal value)
        => value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Quick-add is offered only for in-stock products that have no size options to choose.
    /// </summary>
    public static bool CanQuickAdd(CoreProductDetails details, bool outOfStock)
        => !outOfStock && details.SizeGroups.All(g => g.Options.Count == 0);

    /// <summary>
    /// Builds a cart line. Gross unit price: catalog price plus the selected size's extra
    /// (never negative). Without a selected size the line clears the size.
    /// </summary>
    public static CoreDraftLine Line(
        CoreProductDetails details,
        CoreProductSizeChip? chip,
        decimal quantity,
        string? note,
        bool outOfStock,
        string lineId)
    {
        if (outOfStock)
        {
            // Rejected before any size lookup, so an out-of-stock product always reports
            // out_of_stock even with a stale size.
            throw new CoreApiException("out_of_stock");
        }

        quantity = CoreQuantity.Normalize(quantity, false, MaxQuantity);
        CoreDetailSizeOption? selected = null;
        string? optionId = chip?.OptionServerId;
        if (optionId != null)
        {
            // The chip's option id must still exist in the current details; a size removed since
            // the chip was shown fails instead of silently adding without a size.
            var option = details.SizeGroups.SelectMany(g => g.Options)
                .FirstOrDefault(o => o.Record.ServerId == optionId);
            if (option == null)
            {
                throw new CoreApiException("invalid_size_selection");
            }

            selected = option;
        }

        return new CoreDraftLine(
            lineId,
            details.Product.Record.ServerId,
            details.Product.Record.Version,
            details.Product.Name,
            quantity,
            checked(details.Product.UnitPriceCents
                + Math.Max(0L, selected?.ExtraPriceCents ?? 0L)),
            selected == null
                ? new CoreDraftSizeChange(CoreSizeChangeKind.Clear, null, null)
                : new CoreDraftSizeChange(
                    CoreSizeChangeKind.Select,
                    selected.Record.ServerId,
                    selected.Record.Version),
            selected?.Name,
            CleanNote(note));
    }

    public static string? CleanNote(string? note)
    {
        var clean = note?.Trim();
        if (string.IsNullOrEmpty(clean))
        {
            return null;
        }

        // Notes longer than 4000 characters are cut rather than rejected.
        return clean.Length <= NoteMaxLength ? clean : clean[..NoteMaxLength];
    }

    /// <summary>
    /// Same product with a different selected size is a separate line, so the cart
    /// keeps the chosen variant.
    /// </summary>
    private static string? SizeKey(CoreDraftLine line)
        => line.SizeChange.Kind == CoreSizeChangeKind.Select ? line.SizeChange.OptionId : null;

    /// <summary>
    /// Same product and size increases the existing quantity up to the maximum. Version,
    /// name, price and size are taken from the new line; a differing note is appended.
    /// </summary>
    public static IReadOnlyList<CoreDraftLine> Merge(
        IReadOnlyList<CoreDraftLine> lines,
        CoreDraftLine add)
    {
        var index = -1;
        for (var i = 0; i < lines.Count; i++)
        {
            // Only the first matching line is merged, so the list is assumed to hold at most one
            // line per product and size.
            if (lines[i].ProductId == add.ProductId && SizeKey(lines[i]) == SizeKey(add))
            {
                index = i;
                break;
            }
        }

        if (index < 0)
        {
            // A new product or size goes to the end, keeping the existing line order.
            return [.. lines, add];
        }

        var existing = lines[index];
        var note = existing.Note;
        var incoming = add.Note;
        // An empty incoming note or an identical one leaves the existing note untouched, so
        // repeated adds do not duplicate it.
        if (incoming is { Length: > 0 }
            && !string.Equals(existing.Note, incoming, StringComparison.Ordinal))
        {
            // The joined note is trimmed and capped again, so repeated merges never exceed 4000
            // characters.
            note = CleanNote(
                string.IsNullOrEmpty(existing.Note)
                    ? incoming
                    : existing.Note + "\n" + incoming);
        }

        var merged = existing with
        {
            Quantity = CoreQuantity.Normalize(
                Math.Min(existing.Quantity + add.Quantity, MaxQuantity), false, MaxQuantity),
            ProductVersion = add.ProductVersion,
            Name = add.Name,
            UnitPriceCents = add.UnitPriceCents,
            SizeChange = add.SizeChange,
            SizeName = add.SizeName,
            Note = note,
        };
        // The input list is copied, so callers holding the old draft lines see no change.
        var result = lines.ToArray();
        result[index] = merged;
        return result;
    }

    /// <summary>Adding belongs to the current unfrozen draft only.</summary>
    public static string? CurrentDraftId(IEnumerable<CoreOrderDraft> drafts)
        => drafts.FirstOrDefault(d => d.FrozenCommandId == null)?.OrderId;

    /// <summary>
    /// Applies the new line to the current draft's uncommitted state only. A frozen
    /// draft belongs to its committed submit command and must not be mutated here.
    /// </summary>
    public static CoreOrderDraft Apply(CoreOrderDraft draft, CoreDraftLine line)
    {
        if (draft.FrozenCommandId != null)
        {
            throw new CoreApiException("draft_frozen");
        }

        return draft with { Lines = Merge(draft.Lines, line) };
    }

    /// <summary>
    /// User-facing result of a failed add; a 403 answer reads as a role denial.
    /// </summary>
    public static string Message(Exception error)
    {
        // Any exception that is not CoreApiException gets the generic retry message.
        if (error is not CoreApiException { Status: var status } denied)
        {
            return "Не удалось добавить в корзину. Повторите попытку.";
        }

        // Status is checked before Code, so a 403 always reads as a role denial whatever its code.
        if (status == 403)
        {
            return "Доступ запрещён. Добавление в корзину недоступно для вашей роли.";
        }

        return denied.Code switch
        {
            "invalid_quantity" => "Количество должно быть от 1 до 999 (не более трёх знаков после запятой).",
            "out_of_stock" => "Товар временно недоступен и скрыт из каталога.",
            "invalid_size_selection" => "Выбранный размер больше недоступен. Обновите карточку.",
            "draft_frozen" => "Корзина уже оформляется. Откройте корзину, чтобы проверить результат.",
            "invalid_draft" => "В корзине слишком много позиций или неверные данные.",
            "amount_too_large" => "Сумма корзины слишком велика.",
            _ => "Не удалось добавить в корзину. Повторите попытку.",
        };
    }
}
