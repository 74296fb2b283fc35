/*
 * Defines cart line items and a snapshot of them, with the rules and helpers for showing and
 * editing a cart. Quantities are doubles kept between 0 and 999, while prices and totals are whole
 * cents in a long. CartProjection orders items and derives line and cart totals. CartFormat turns
 * quantities and money into text, and turns user text back into a quantity.
 */
namespace FuneralCRM.Domain.Cart;

public sealed record CartItem(
    long ProductId,
    string Name,
    long UnitPrice,
    string Unit,
    string CoverUrl,
    double Quantity,
    string Note,
    long UpdatedAt);

public sealed record CartSnapshot(IReadOnlyList<CartItem> Items);

public static class CartRules
{
    public const double MaxQuantity = 999d;

    /// <summary>
    /// Only NaN and infinities fail this check, so negative values pass; ParseQuantity rejects them
    /// separately.
    /// </summary>
    public static bool IsValidQuantity(double value) =>
        !double.IsNaN(value) && !double.IsInfinity(value);

    public static double Clamp(double value) => Math.Clamp(value, 0, MaxQuantity);

    /// <summary>
    /// Unlike Clamp, this bounds only the top, so a negative value comes back unchanged.
    /// </summary>
    public static double Cap(double value) => Math.Min(value, MaxQuantity);
}

public static class CartProjection
{
    /// <summary>
    /// Most recently updated items come first; items with equal UpdatedAt go by higher ProductId.
    /// </summary>
    public static IReadOnlyList<CartItem> Ordered(IEnumerable<CartItem> items) =>
        items.OrderByDescending(item => item.UpdatedAt).ThenByDescending(item => item.ProductId).ToArray();

    /// <summary>
    /// Rounds half up in cents: 1999 × 1.5 = 2998.5, plus 0.5 and floored, gives 2999.
    /// </summary>
    public static long Subtotal(CartItem item) =>
        (long)Math.Floor(item.UnitPrice * item.Quantity + 0.5d);

    public static long Total(IEnumerable<CartItem> items) => items.Sum(Subtotal);

    /// <summary>
    /// Drops the sign and any leftover cents: 123456 cents is 1234 rubles and becomes "1,2К" with
    /// the ru-RU comma.
    /// </summary>
    public static string ShortMoney(long cents)
    {
        var rubles = Math.Abs(cents) / 100;
        var culture = System.Globalization.CultureInfo.GetCultureInfo("ru-RU");
        if (rubles >= 1_000_000) return (rubles / 1_000_000d).ToString("F1", culture) + "М";
        if (rubles >= 1_000) return (rubles / 1_000d).ToString("F1", culture) + "К";
        return rubles.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}

public static class CartFormat
{
    /// <summary>
    /// Always shows at least one decimal: 2 becomes "2.0" and 1.25 stays "1.25".
    /// </summary>
    public static string Quantity(double value) =>
        value.ToString("0.0###########", System.Globalization.CultureInfo.InvariantCulture);

    public static string Money(long cents) => FuneralCRM.Domain.Money.Format(cents);

    public static double? ParseQuantity(string text)
    {
        // The comma becomes a dot, so "1,5" parses under the invariant culture as 1.5.
        var normalized = (text ?? string.Empty).Trim().Replace(',', '.');
        if (normalized.Length == 0) return null;
        if (!double.TryParse(
            normalized,
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture,
            out var value)) return null;
        if (!CartRules.IsValidQuantity(value) || value < 0) return null;
        // Only the 999 cap can take effect here, so "1500" yields 999.
        return CartRules.Clamp(value);
    }
}
