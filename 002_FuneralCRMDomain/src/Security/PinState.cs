/*
 * Holds PIN status and the rules for PIN format, inactivity auto-lock and running out of attempts.
 */
using System;
using System.Linq;

namespace FuneralCRM.Domain.Security;

public sealed record PinState(bool IsSet, bool Locked, int Attempts);

public static class PinRules
{
    public const int MaxAttempts = 5;
    /// <summary>
    /// ShouldLock uses &gt;=, so exactly 15 minutes of inactivity already locks.
    /// </summary>
    public static readonly TimeSpan InactivityTimeout = TimeSpan.FromMinutes(15);

    /// <summary>Допустимая длина PIN.</summary>
    public const int MinLength = 4;
    public const int MaxLength = 8;

    /// <summary>
    /// Длина/формат PIN и совпадение с подтверждением. null — PIN допустим, иначе текст ошибки.
    /// </summary>
    public static string? Validate(string? pin, string? confirmation)
    {
        var normalized = (pin ?? string.Empty).Trim();
        // Length is checked on the trimmed value before the digit check, so "12a4" gets the
        // digits-only message and "123" gets the length message.
        if (normalized.Length is < MinLength or > MaxLength) return $"PIN должен быть от {MinLength} до {MaxLength} цифр.";
        if (!normalized.All(char.IsAsciiDigit)) return "PIN состоит только из цифр.";
        // The confirmation is also trimmed, so " 1234 " matches "1234".
        return normalized != (confirmation ?? string.Empty).Trim() ? "PIN и подтверждение не совпадают." : null;
    }

    /// <summary>Auto-lock по неактивности — 15 мин.</summary>
    public static bool ShouldLock(DateTimeOffset lastActivity, DateTimeOffset now) =>
        now - lastActivity >= InactivityTimeout;

    /// <summary>
    /// Treats the value as remaining attempts: zero or any negative count means exhausted.
    /// </summary>
    public static bool IsExhausted(int attempts) => attempts <= 0;
}
