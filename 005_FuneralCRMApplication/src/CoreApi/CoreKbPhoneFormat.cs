namespace FuneralCRM.Application.CoreApi;

using System.Linq;

/// <summary>Отображение телефона: 9 значащих цифр в маске <c>8 (0XX) XXX-XX-XX</c>.</summary>
public static class CoreKbPhoneFormat
{
    /// <summary>Номер из 12 цифр с <c>375</c>, из 11 цифр с <c>80</c> или из 9 цифр без «+» показывается в маске; остальное — как введено, без пробелов по краям.</summary>
    public static string Display(string raw)
    {
        // Only ASCII digits count, and separators are dropped. For example, "+375 29 123-45-67"
        // gives 375291234567, which is shown as "8 (029) 123-45-67".
        var digits = new string(raw.Where(char.IsAsciiDigit).ToArray());
        string nine;
        if (digits.Length is 12 && digits.StartsWith("375", StringComparison.Ordinal))
        {
            nine = digits[3..];
        }
        else if (digits.Length is 11 && digits.StartsWith("80", StringComparison.Ordinal))
        {
            nine = digits[2..];
        }
        else if (digits.Length is 9 && !raw.Contains('+'))
        {
            // Nine bare digits are treated as a local number only when no "+" was typed.
            nine = digits;
        }
        else
        {
            return raw.Trim();
        }
        // The mask always inserts a 0 before the first two of the nine digits.
        return $"8 (0{nine[..2]}) {nine[2..5]}-{nine[5..7]}-{nine[7..9]}";
    }
}
