using System.Globalization;

namespace FuneralCRM.Domain;

/// <summary>
/// Amounts are kept in kopecks; this is their one on-screen form, e.g. 138000 → «1 380,00 руб.».
/// </summary>
public static class Money
{
    private static readonly CultureInfo Russian = CultureInfo.GetCultureInfo("ru-RU");

    public static string Format(long kopecks) => (kopecks / 100m).ToString("N2", Russian) + " руб.";
}
