namespace FuneralCRM.Application.CoreApi;

/// <summary>
/// The cart prepared for its screens: every value the screens need is already a
/// display string, so the surfaces only bind.
/// </summary>
public sealed record CoreCartScreen(
    string? OrderId,
    IReadOnlyList<CoreCartRow> Rows,
    long TotalCents,
    string TotalText,
    string Subtitle,
    bool IsEmpty);

/// <summary>
/// The shared cart screen: the right-rail step panel and the full-screen line
/// editor both bind the same object, so the two entry points cannot drift. Every
/// mutation returns new immutable lines through the pure helpers below, with no I/O.
/// </summary>
public static class CoreCartView
{
    /// The ceiling for a position quantity.
    public const decimal MaxQuantity = 999m;

    public static CoreCartScreen Build(CoreOrderDraft? draft, CoreCatalogDetailsSnapshot? catalog)
    {
        // A null draft reads as an empty cart, so the screen still builds with no order id, a zero
        // total and IsEmpty set.
        var lines = draft?.Lines ?? Array.Empty<CoreDraftLine>();
        var rows = lines.Select(line => Row(line, catalog)).ToArray();
        // The total comes from the lines, not from the rows, so it is the sum of the same rounded
        // line sums the rows show; the checked sum throws on overflow instead of wrapping.
        var total = Total(lines);
        // The subtitle counts positions, not units: two lines of five each read as two.
        return new CoreCartScreen(draft?.OrderId, rows, total, "Итого: " + Domain.Money.Format(total), Positions(rows.Length), rows.Length == 0);
    }

    /// <summary>
    /// Fixed labels the cart screens bind as they are.
    /// </summary>
    public const string Title = "Корзина";
    public const string EmptyTitle = "Корзина пуста";
    public const string EmptySubtitle = "Добавьте товары и услуги из каталога, затем оформите заказ.";
    public const string OpenCatalog = "Открыть каталог";
    public const string ClearCart = "Очистить корзину";
    public const string ClearConfirm = "Удалить все позиции из корзины?";
    public const string Checkout = "Оформить заказ";
    public const string NoName = "Без названия";
    public const string SelectProducts = "Выбрать товары";
    public const string Unlink = "Отвязать";
    public const string Unlinked = "Связь с заявкой снята.";
    public const string PendingCheckoutText = "Есть заказ в оформлении";
    public const string PendingCheckoutOpen = "Открыть";

    /// The request the draft is tied to, or null when the draft is not tied to a
    /// request.
    public static string? DispatchText(CoreOrderDraft? draft) => draft?.Dispatch is { } dispatch ? "Связано с заявкой: " + dispatch.Title : null;

    /// The secondary action is offered only on a draft that actually carries a
    /// request, so a request-free cart does not show a picker that would open an
    /// empty list.
    public static bool ShowSelectProducts(CoreOrderDraft? draft) => draft?.Dispatch is not null;

    /// Dropping the request leaves the lines in the draft untouched, so a cart of
    /// plain goods is never emptied because a request link went away, and unlinking
    /// an already request-free draft is a no-op rather than an error.
    public static CoreOrderDraft UnlinkRequest(CoreOrderDraft draft)
    {
        // A draft frozen by a checkout must not change under the command that froze it, so
        // unlinking is refused rather than applied.
        if (draft.FrozenCommandId is not null)
        {
            throw new CoreApiException("draft_frozen");
        }

        // Only the request link is cleared; the lines and every other field carry over unchanged.
        return draft with { Dispatch = null };
    }

    /// The cart's draft: the first one not frozen by a checkout, or null when every
    /// draft is frozen.
    public static CoreOrderDraft? Current(IEnumerable<CoreOrderDraft> drafts) => drafts.FirstOrDefault(d => d.FrozenCommandId is null);

    /// The order that was sent to checkout but is still unresolved, so the cart can
    /// open it instead of offering a second checkout.
    public static CoreOrderDraft? PendingCheckout(IEnumerable<CoreOrderDraft> drafts, IEnumerable<CoreOrderIntent> intents)
    {
        // Materialised once so the per-draft match does not re-run the filter over the intents.
        var open = intents.Where(i => i.Unresolved && i.IsCheckout).ToArray();
        // A frozen draft counts as pending only when an unresolved checkout intent carries its
        // command id, its order id and its scope, so an intent for another order or scope never
        // surfaces it.
        return drafts.FirstOrDefault(d => d.FrozenCommandId is { } id && open.Any(i => i.CommandId == id && i.OrderId == d.OrderId && i.Scope == d.Scope));
    }

    /// A position is <c>unit price * quantity</c>, rounded to the whole cent
    /// (midpoints away from zero), so the editor, the step panel and the status
    /// screen agree to the cent.
    public static long LineSum(long unitPriceCents, decimal quantity) => (long)decimal.Round(unitPriceCents * quantity, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Example: 1250 cents at quantity 1,5 is 1875; 333 cents at 0,5 is 166,5, which rounds away
    /// from zero to 167.
    /// </summary>
    public static long LineSum(CoreDraftLine line) => LineSum(line.UnitPriceCents, line.Quantity);

    /// The cart total is the sum of each position's own rounded sum, never one
    /// rounding over the exact quantity, so the displayed total is the plain sum of
    /// the displayed lines, on every screen that shows it.
    public static long Total(IEnumerable<CoreDraftLine> lines) => lines.Aggregate(0L, (sum, line) => checked(sum + LineSum(line)));

    /// The minus control is offered only while the quantity is above one, so it
    /// disables at the floor rather than deleting the position.
    public static bool CanDecrement(decimal quantity) => quantity > 1m;

    /// The plus control is offered only while the previewed quantity still fits the
    /// ceiling: one more unit must not cross <see cref="MaxQuantity"/>.
    public static bool CanIncrement(decimal quantity) => quantity + 1m <= MaxQuantity;

    /// One unit removed, only while the quantity is above one.
    public static decimal Decrement(decimal quantity) => CanDecrement(quantity) ? quantity - 1m : quantity;

    /// One unit added, held at the ceiling so a tap can never cross <see cref="MaxQuantity"/>.
    public static decimal Increment(decimal quantity) => CanIncrement(quantity) ? quantity + 1m : quantity;

    /// The quantity as the cart shows it, never more than three decimals and never
    /// a trailing tail, with a comma as the decimal separator.
    public static string Quantity(decimal quantity) => quantity.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',');

    /// The surcharge a chosen size adds on top of the unit price, set apart as an
    /// addition rather than folded into one number. Null when the size adds nothing.
    public static string? Surcharge(long cents) => cents > 0L ? "+" + Domain.Money.Format(cents) + " за размер" : null;
    
    /// The item count the step title carries.
    public static string Positions(int count) => "Позиций: " + count.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// One cart position. The size surcharge is looked up in the catalog and
    /// subtracted from the stored unit price, so the shares add up to the line's own
    /// price. The line's own name and size are kept, so a free position with no
    /// catalog row still reads true.
    public static CoreCartRow Row(CoreDraftLine line, CoreCatalogDetailsSnapshot? catalog)
    {
        var product = catalog?.Products.FirstOrDefault(p => p.Record.ServerId == line.ProductId);
        var option = line.SizeChange.OptionId;
        // A size choice adds only when the line names an option and the catalog lists it; an
        // unknown option or a missing catalog counts as no surcharge, not as an error.
        var surcharge = option is null ? 0L : catalog?.SizeOptions.FirstOrDefault(o => o.Record.ServerId == option)?.ExtraPriceCents ?? 0L;
        // A negative surcharge, or one above the stored unit price, would leave a negative base
        // price; such a value is treated as none, so the base and the surcharge still add up to
        // the stored price.
        if (surcharge < 0L || surcharge > line.UnitPriceCents)
        {
            surcharge = 0L;
        }

        // Example: a stored unit price of 12000 cents with a 2000-cent size surcharge shows a base
        // of 10000 and "+" the 2000 beside it.
        var unitPrice = line.UnitPriceCents - surcharge;
        string? image = null;
        if (product is not null)
        {
            // The product's own cover wins; otherwise the image with the lowest sort order is
            // used, an unsorted image ranking as zero, and a product with no images gets no
            // picture.
            image = !string.IsNullOrWhiteSpace(product.CoverPath)
                ? product.CoverPath
                : catalog!.Images
                    .Where(i => i.ProductId == product.Record.LocalId)
                    .OrderBy(i => i.SortOrder ?? 0)
                    .Select(i => i.ContentPath)
                    .FirstOrDefault();
        }

        var sum = LineSum(line);
        return new CoreCartRow(
            line.Id,
            string.IsNullOrWhiteSpace(line.Name) ? NoName : line.Name,
            string.IsNullOrWhiteSpace(line.SizeName) ? null : line.SizeName,
            line.Quantity,
            Quantity(line.Quantity),
            unitPrice,
            surcharge,
            sum,
            Domain.Money.Format(unitPrice),
            Surcharge(surcharge),
            Domain.Money.Format(sum),
            image,
            line.Note,
            CanDecrement(line.Quantity),
            CanIncrement(line.Quantity));
    }

    /// The lines with one position's quantity changed, capped at <see cref="MaxQuantity"/>.
    public static IReadOnlyList<CoreDraftLine> WithQuantity(IReadOnlyList<CoreDraftLine> lines, string lineId, Func<decimal, decimal> change) =>
        lines.Select(l => l.Id == lineId
            ? l with { Quantity = CoreQuantity.Normalize(Math.Min(change(l.Quantity), MaxQuantity), false, MaxQuantity) }
            : l).ToArray();

    /// The lines without the given position.
    public static IReadOnlyList<CoreDraftLine> Without(IReadOnlyList<CoreDraftLine> lines, string lineId) =>
        lines.Where(l => l.Id != lineId).ToArray();

    /// The lines with one position's note set, a blank note clearing it.
    public static IReadOnlyList<CoreDraftLine> WithNote(IReadOnlyList<CoreDraftLine> lines, string lineId, string? note) =>
        lines.Select(l => l.Id == lineId
            ? l with { Note = string.IsNullOrWhiteSpace(note) ? null : note }
            : l).ToArray();
}
