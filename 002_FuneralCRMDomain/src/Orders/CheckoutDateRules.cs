using System;
using System.Globalization;

namespace FuneralCRM.Domain.Orders;

/// <summary>
/// Výsledek zpracování hodnoty z pole odjezdu. <c>Value == null</c> znamená,
/// že se order posílá se <c>null</c> odjezdem (prázdný vstup nebo datum,
/// které nelze zpracovat).
/// </summary>
public sealed record CheckoutDate(long? Value, bool IsMalformed)
{
    public static readonly CheckoutDate Empty = new(null, false);
}

/// <summary>
/// Parsování a validace českých formátů data / data s časem v čistém .NET.
/// </summary>
public static class CheckoutDateRules
{
    private static readonly string[] DateFormats =
    [
        "dd.MM.yyyy",
        "d.M.yyyy",
        "d.MM.yyyy",
        "dd.M.yyyy",
    ];

    private static readonly string[] DateTimeFormats =
    [
        "dd.MM.yyyy HH:mm",
        "d.M.yyyy HH:mm",
        "d.MM.yyyy HH:mm",
        "dd.M.yyyy HH:mm",
        "dd.MM.yyyy H:mm",
        "d.M.yyyy H:mm",
    ];

    public static CheckoutDate ParseDate(string? text, Func<DateTime, long> toMilliseconds)
    {
        return Parse(text, DateFormats, toMilliseconds);
    }

    public static CheckoutDate ParseDateTime(string? text, Func<DateTime, long> toMilliseconds)
    {
        return Parse(text, DateTimeFormats, toMilliseconds);
    }

    private static CheckoutDate Parse(
        string? text,
        string[] formats,
        Func<DateTime, long> toMilliseconds)
    {
        // This check runs before the empty-input test, so a null conversion throws even for blank
        // text.
        ArgumentNullException.ThrowIfNull(toMilliseconds);

        // Whitespace-only input is trimmed to nothing and treated as empty, not as malformed.
        var trimmed = (text ?? string.Empty).Trim();
        if (trimmed.Length == 0)
        {
            return CheckoutDate.Empty;
        }

        // Unrecognized text never throws. It comes back flagged as malformed with no value, unlike
        // empty input. Seconds are not accepted.
        if (!DateTime.TryParseExact(
            trimmed,
            formats,
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out var dateTime))
        {
            return new CheckoutDate(null, IsMalformed: true);
        }

        // With DateTimeStyles.None the parsed value has an unspecified kind, so any time-zone
        // handling is left to the supplied conversion.
        return new CheckoutDate(toMilliseconds(dateTime), IsMalformed: false);
    }
}
