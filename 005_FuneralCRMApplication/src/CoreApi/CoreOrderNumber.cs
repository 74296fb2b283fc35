using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using FuneralCRM.Domain.Orders;

namespace FuneralCRM.Application.CoreApi;

/// <summary>Номер заказа в формате <c>ГГГГ-NNNN</c> и отображаемая подпись заказа; дата создания читается из поля <c>createdAt</c>.</summary>
public static class CoreOrderNumber
{
    /// <summary>Четыре цифры года, дефис и не меньше четырёх цифр порядкового номера.</summary>
    private static readonly Regex Pattern = new(@"^[0-9]{4}-[0-9]{4,}$", RegexOptions.CultureInvariant);

    /// <summary>Момент ISO-8601 с необязательной дробной частью и обязательным смещением или <c>Z</c>.</summary>
    private static readonly Regex InstantPattern = new(@"\A([0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2})(?:\.([0-9]+))?(Z|[+-][0-9]{2}:[0-9]{2})\z", RegexOptions.CultureInvariant);

    /// <returns>Номер без пробелов по краям, либо <c>null</c>, если он не соответствует формату.</returns>
    public static string? Valid(string? value)
    {
        var trimmed = value?.Trim();
        // "  2024-0015 " returns "2024-0015". "24-15" and "2024-015" return null.
        return trimmed is not null && Pattern.IsMatch(trimmed) ? trimmed : null;
    }

    /// <returns>Номер заказа из JSON, либо <c>null</c>, если его нет или он не проходит проверку.</returns>
    public static string? Decode(CoreRecord record) => Valid(record.Text("number"));

    /// <summary>Дата создания заказа из поля <c>createdAt</c> (UTC).</summary>
    public static DateTimeOffset? CreatedAt(CoreRecord record) => ParseInstant(record.Text("createdAt"));

    /// <summary>Разбор момента времени с обязательным смещением; дробная часть любой длины приводится к миллисекундам. Результат — в UTC, либо <c>null</c> для некорректной строки.</summary>
    public static DateTimeOffset? ParseInstant(string? value)
    {
        if (value is null)
        {
            return null;
        }
        var match = InstantPattern.Match(value);
        if (!match.Success)
        {
            return null;
        }
        // The fraction is padded and then cut to three digits: ".5" becomes "500", no fraction
        // becomes "000", and ".123456" becomes "123".
        var fraction = (match.Groups[2].Value + "000")[..3];
        // "Z" is rewritten as "+00:00" so the whole string fits the single zzz format below.
        var offset = match.Groups[3].Value == "Z" ? "+00:00" : match.Groups[3].Value;
        // The regex only checks the shape. Values like month 13 or hour 25 still fail here and
        // return null.
        return DateTimeOffset.TryParseExact(
            match.Groups[1].Value + "." + fraction + offset,
            "yyyy-MM-dd'T'HH:mm:ss.fffzzz",
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out var parsed)
            ? parsed.ToUniversalTime()
            : null;
    }

    /// <returns>Отображаемая подпись заказа по дате создания и имени покойного.</returns>
    public static string? Human(CoreRecord record) => Human(CreatedAt(record), record.Text("deceasedName"));

    /// <returns>Подпись заказа, сформированная <see cref="OrderDisplayLabel"/>.</returns>
    public static string Human(DateTimeOffset? originalCreatedAt, string? deceasedName)
        => OrderDisplayLabel.Format(originalCreatedAt, deceasedName);

    /// <summary>Имя файла документа заказа по дате создания и имени покойного.</summary>
    public static string FileName(string prefix, CoreRecord record, bool signed = false)
        => OrderDisplayLabel.FileName(prefix, CreatedAt(record), record.Text("deceasedName"), signed);

    /// <summary>Номер с префиксом «№ », либо <c>null</c> для некорректного номера.</summary>
    public static string? Label(string? number) => Valid(number) is { } n ? "№ " + n : null;

    /// <summary>Номер для документа; без корректного номера — запасной идентификатор.</summary>
    public static string Document(string? number, string fallbackId) => Valid(number) ?? fallbackId;

    /// <summary>Совпадение номера с поисковым запросом: префикс «№» отбрасывается, пустой запрос и запрос без цифр не совпадают.</summary>
    public static bool Matches(string? number, string query)
    {
        if (Valid(number) is not { } n)
        {
            return false;
        }
        // A null query is treated as empty.
        var q = query?.Trim() ?? "";
        if (q.StartsWith('№'))
        {
            // "№ 2024" is searched as "2024".
            q = q[1..].Trim();
        }
        // This is a substring match, so "15" matches "2024-0015". A query such as "-" has no digit
        // and matches nothing.
        return q.Length > 0 && q.Any(char.IsDigit) && n.Contains(q, StringComparison.Ordinal);
    }
}
