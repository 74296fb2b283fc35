using System;
using System.Linq;

namespace FuneralCRM.Domain.Security;

/// <summary>
/// УНП — 9 значимых символов: 9 цифр либо две буквы и 7 цифр.
/// </summary>
public static class Unp
{
    /// <summary>Длина УНП.</summary>
    public const int Length = 9;

    /// <summary>
    /// Каноническая форма: без пробелов и тире, в верхнем регистре. null — формат не подходит.
    /// Контрольная сумма не проверяется.
    /// </summary>
    public static string? TryNormalize(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;

        // Whitespace and any of the three dash forms are dropped before the length check, so "12
        // 345-6789" gives "123456789".
        var value = new string(raw.Where(symbol => !char.IsWhiteSpace(symbol) && !IsDash(symbol)).ToArray())
            .ToUpperInvariant();
        if (value.Length != Length) return null;

        // 9 digits or two letters + 7 digits.
        if (value.All(char.IsAsciiDigit)) return value;
        // char.IsLetter accepts any alphabet, including Cyrillic; ToUpperInvariant has already
        // upper-cased them.
        if (char.IsLetter(value[0]) && char.IsLetter(value[1]) && value[2..].All(char.IsAsciiDigit)) return value;

        return null;
    }

    /// <summary>Проверка формата без контрольной суммы.</summary>
    public static bool IsValid(string? raw) => TryNormalize(raw) is not null;

    /// <summary>После копирования из Word/Excel тире может оказаться другим символом.</summary>
    private static bool IsDash(char symbol) => symbol is '-' or '–' or '—';
}
