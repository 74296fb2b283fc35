/*
 * Builds the printable report from a parsed summary. Rows produces the label/value pairs that both
 * the screen and the PDF use. Html wraps those rows, the organization, the period and the
 * top-items table into one HTML string, and FileName names the PDF. Html and FileName both convert
 * the half-open window to local dates of the given zone (default Minsk) and step the exclusive end
 * back one day, so they show the same last day. Every interpolated text goes through E, and a
 * signature image is embedded only if SafeImage accepts it.
 */
namespace FuneralCRM.Application.CoreApi;

using System.Globalization;
using System.Net;
using System.Text;

/// <summary>HTML-шаблон PDF отчёта: метки строк, экранирование,
/// подпись, имя файла по локальным датам Минска.</summary>
public static class CoreReportDocument
{
    /// <summary>
    /// Null becomes empty text before HTML encoding, so a missing value renders as a blank cell.
    /// </summary>
    private static string E(string? v) => WebUtility.HtmlEncode(v ?? "");

    /// <summary>Строки экрана «Заказы и выручка» — ровно те, что в PDF (без производительности и ТОП).</summary>
    public static IReadOnlyList<(string Label, string Value)> Rows(CoreReportSummary s)
    {
        var c = s.Current;
        // Conversion is null when there are no leads, and that cell then shows a dash instead of a
        // percentage.
        var rows = new List<(string, string)>
        {
            ("Заказы", c.OrdersCount.ToString(CultureInfo.InvariantCulture)),
            ("Заявки", c.Leads.ToString(CultureInfo.InvariantCulture)),
            ("Конверсия", CoreReportRules.Conversion(c) is { } conv ? $"{conv} %" : "—"),
            ("Завершено", c.CompletedOrders.ToString(CultureInfo.InvariantCulture)),
        };
        // Money rows are added only when the server reported financials; otherwise the table keeps
        // just the four count rows.
        if (s.Financials)
        {
            rows.AddRange(new[]
            {
                ("Получено оплат", CoreReportRules.Money(c.ReceivedCents)),
                ("Стоимость созданных заказов", CoreReportRules.Money(c.QuotedCents)),
                ("Затраты заказов", CoreReportRules.Money(c.CostCents)),
                ("Средняя оплата", CoreReportRules.Money(CoreReportRules.AveragePayment(c))),
                ("Плановая маржа заказов", CoreReportRules.Money(c.MarginCents)),
            });
        }
        return rows;
    }

    public static string Html(
        CoreReportSummary s,
        string organization,
        (DateTimeOffset From, DateTimeOffset To) range,
        string? periodTitle = null,
        TimeZoneInfo? zone = null,
        string? signatureDataUri = null)
    {
        zone ??= CoreReportRules.Minsk;
        var from = TimeZoneInfo.ConvertTime(range.From, zone);
        // To is exclusive, so a one-day window that ends at the next local midnight would
        // otherwise print the following day as its end.
        var to = TimeZoneInfo.ConvertTime(range.To, zone).AddDays(-1);
        // A title is lowercased with Russian casing and put before the dates, as "неделя, " plus
        // the dates; with no title only the dates remain.
        var period = (periodTitle is null ? "" : periodTitle.ToLower(CultureInfo.GetCultureInfo("ru-RU")) + ", ")
            + $"{from:dd.MM.yyyy} — {to:dd.MM.yyyy}";
        var ru = CultureInfo.GetCultureInfo("ru-RU");
        var sb = new StringBuilder();
        sb.Append("<!doctype html><html><head><meta charset=\"utf-8\"><style>body{font-family:serif;font-size:12pt}table{border-collapse:collapse;width:100%}td{border:1px solid #888;padding:4pt}h1{font-size:16pt}.sig{height:50pt}</style></head><body>");
        sb.Append($"<h1>Отчёт: {E(organization)}</h1><p>Период: {E(period)}</p><table>");
        foreach (var (label, value) in Rows(s)) sb.Append($"<tr><td>{E(label)}</td><td>{E(value)}</td></tr>");
        sb.Append("</table><h2>ТОП товаров и услуг</h2><table>");
        // A placeholder row keeps the top section visible when nothing was sold.
        if (s.Current.Top.Count == 0)
            sb.Append("<tr><td>Продаж за период нет</td></tr>");
        // The amount cell is filled only when financials are available and the item has a quoted
        // value; otherwise it stays empty, so every row has three cells.
        foreach (var t in s.Current.Top)
            sb.Append($"<tr><td>{E(t.Name)}</td><td>{E(t.Qty.ToString("0.###", ru))}</td><td>{(s.Financials && t.QuotedCents is { } q ? E(CoreSalaryRules.Money(q)) : "")}</td></tr>");
        sb.Append("</table><p style=\"margin-top:30pt\">Сформировано в FuneralPro. Подпись: ");
        // Any URI that SafeImage rejects is replaced by a blank signature line. An accepted URI is
        // still HTML-encoded inside the src attribute.
        var img = SafeImage(signatureDataUri);
        sb.Append(img is not null ? $"<img class=\"sig\" alt=\"Подпись\" src=\"{E(img)}\"/>" : "____________________");
        sb.Append("</p></body></html>");
        return sb.ToString();
    }

    /// <summary>Data-URI подписи для встраивания — только PNG/JPEG, иначе null.</summary>
    public static string? SafeImage(string? uri)
    {
        if (string.IsNullOrEmpty(uri)) return null;
        // Only base64 PNG or JPEG data URIs with an exact, case-sensitive prefix pass. The payload
        // is checked for shape but never decoded.
        foreach (var pre in new[] { "data:image/png;base64,", "data:image/jpeg;base64," })
        {
            if (!uri.StartsWith(pre, StringComparison.Ordinal)) continue;
            var b64 = uri.AsSpan(pre.Length);
            // The payload must be nonempty and a multiple of four characters, and each character
            // must be an ASCII letter, a digit, '+', '/' or '='.
            if (b64.Length == 0 || b64.Length % 4 != 0) return null;
            foreach (var c in b64)
                if (!char.IsAsciiLetterOrDigit(c) && c is not ('+' or '/' or '=')) return null;
            // The input is returned as given, prefix included, so it can go straight into src.
            return uri;
        }
        return null;
    }

    /// <summary>Имя файла PDF отчёта — по локальным датам Минска (последний включённый день).</summary>
    public static string FileName((DateTimeOffset From, DateTimeOffset To) range, TimeZoneInfo? zone = null)
    {
        zone ??= CoreReportRules.Minsk;
        var from = TimeZoneInfo.ConvertTime(range.From, zone);
        // Applies the same exclusive-end shift as Html, so the last day in the file name matches
        // the report header.
        var to = TimeZoneInfo.ConvertTime(range.To, zone).AddDays(-1);
        return $"Отчёт {from:yyyy-MM-dd} — {to:yyyy-MM-dd}.pdf";
    }
}
