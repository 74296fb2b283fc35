using System.Globalization;

namespace FuneralCRM.Domain;

/// <summary>
/// Amounts are kept in kopecks; this is their one on-screen form, e.g. 138000 → «1 380,00 руб.».
/// </summary>
public static class Money
{
    private static readonly CultureInfo Russian = CultureInfo.GetCultureInfo("ru-RU");

    public static string Format(long kopecks) => (kopecks / 100m).ToString("N2", Russian) + " руб.";

    /// <summary>Whole roubles, half a rouble rounding up, for price tags: 138050 → «1 381 руб.».</summary>
    public static string Rounded(long kopecks)
        => Math.Round(kopecks / 100m, MidpointRounding.AwayFromZero).ToString("N0", Russian) + " руб.";
}
