/*
 * Builds a standalone HTML page for an A4 summary report from dashboard metrics, and the matching
 * caption and PDF file name strings. Render appends, in order, the fixed head with styles, title,
 * period line, metrics table, optional leads note, top-products table and footer, then closes the
 * elements Head left open. The period helpers treat a start equal to the Unix epoch as an
 * unbounded period. All dates pass through BusinessTime before formatting, so they show business
 * time rather than the raw offset.
 */
using System.Globalization;
using System.Text;
using FuneralCRM.Domain.Dashboard;
using FuneralCRM.Domain.Time;

namespace FuneralCRM.Domain.Documents;

/// <summary>
/// Сводный отчёт за период в форме A4-документа: те же метрики, что на дашборде,
/// плюс ТОП товаров по выручке.
/// </summary>
public static class ReportDocument
{
    public const string Title = "Сводный отчёт";

    /// <summary>Сколько строк ТОПа выводится в документ — остальное на печать не идёт.</summary>
    public const int TopLimit = 20;

    /// <summary>“01.05.2026 — 31.05.2026”, а при безграничном периоде — “за всё время”.</summary>
    public static string PeriodTitle(DateTimeOffset from, DateTimeOffset to)
        => from == DateTimeOffset.UnixEpoch ? "за всё время" : $"{Day(from)} — {Day(to)}";

    /// <summary>Подпись файла: «Отчёт 01.05.2026-31.05.2026.pdf» / «Отчёт за всё время.pdf».</summary>
    public static string FileName(DateTimeOffset from, DateTimeOffset to) =>
        from == DateTimeOffset.UnixEpoch ? "Отчёт за всё время.pdf" : $"Отчёт {Day(from)}-{Day(to)}.pdf";

    /// <summary>
    /// Подпись к документу: “Сводный отчёт 01.05.2026 — 31.05.2026”.
    /// </summary>
    public static string Caption(DateTimeOffset from, DateTimeOffset to) =>
        $"{Title} {PeriodTitle(from, to)}";

    /// <summary>
    /// Returns the whole document as one string; from and to affect only the period line, and now
    /// is only stamped into the footer.
    /// </summary>
    public static string Render(
        DashboardMetrics metrics,
        DateTimeOffset from,
        DateTimeOffset to,
        string leadsNote,
        DateTimeOffset now)
    {
        // Fails before any HTML is built, so a null metrics object never yields a partial page.
        ArgumentNullException.ThrowIfNull(metrics);

        var html = new StringBuilder();
        // Must come first: Head opens html, body and the sheet div that the closing tags at the
        // end of Render expect.
        html.Append(Head());
        html.Append(CultureInfo.InvariantCulture, $"<h1>{Title}</h1>");
        html.Append(CultureInfo.InvariantCulture, $"<p class=\"period\">Период: {PeriodTitle(from, to)}</p>");
        html.Append("<table class=\"metrics\">");
        Row(html, "Лиды", metrics.Leads.ToString(CultureInfo.InvariantCulture));
        // One cell carries both the order count and the conversion percent as formatted by
        // DashboardRules.Percent.
        Row(html, "Заказы", $"{metrics.Orders.ToString(CultureInfo.InvariantCulture)} · конверсия {
            DashboardRules.Percent(metrics.ConversionPercent)}");
        Row(html, "Выручка", DashboardRules.Money(metrics.Revenue));
        Row(html, "Себестоимость", DashboardRules.Money(metrics.Cost));
        Row(html, "Валовая маржа", DashboardRules.Money(metrics.Margin));
        // The average check is labelled with OrdersWithRevenue rather than Orders, since the two
        // counts can differ.
        Row(html, "Средний чек", $"{DashboardRules.Money(metrics.AverageCheck)} по {
            metrics.OrdersWithRevenue.ToString(CultureInfo.InvariantCulture)} заказам");
        html.Append("</table>");

        // Пояснение к лидам выводится только тогда, когда оно передано.
        if (!string.IsNullOrWhiteSpace(leadsNote))
            html.Append(CultureInfo.InvariantCulture, $"<p class=\"note\">Лиды: {DocumentRenderer.Escape(leadsNote)}</p>");

        html.Append("<h2>ТОП товаров по выручке</h2>");
        html.Append(Top(metrics.Top));
        // The timestamp is now converted to business time, for example "31.05.2026 18:40".
        html.Append(CultureInfo.InvariantCulture, $"<footer>Сформирован {Moment(now)}</footer>");
        // Closes the sheet div, body and html opened in Head; changing the head's structure
        // requires changing this tail to match.
        html.Append("</div></body></html>");
        return html.ToString();
    }

    /// <summary>
    /// An empty list yields a placeholder paragraph instead of an empty table. Otherwise rows keep
    /// the input order and are ranked from 1, and only the first TopLimit items are printed: with
    /// 25 products, rows 1 to 20 appear and the last 5 are dropped.
    /// </summary>
    private static string Top(IReadOnlyList<TopProduct> top)
    {
        if (top.Count == 0)
            return "<p>Нет данных за выбранный период</p>";

        var builder = new StringBuilder();
        builder.Append("<table class=\"top\"><thead><tr>");
        builder.Append("<th class=\"idx\">№</th><th>Товар</th><th class=\"num\">Продано</th>");
        builder.Append("<th class=\"num\">Выручка</th><th class=\"num\">Маржа</th>");
        builder.Append("</tr></thead><tbody>");

        var rank = 0;
        foreach (var item in top.Take(TopLimit))
        {
            rank++;
            builder.Append(CultureInfo.InvariantCulture, $"<tr><td class=\"idx\">{rank}</td>");
            // The product name is HTML-escaped because it is data, while the numeric cells come
            // from DashboardRules formatters.
            builder.Append(CultureInfo.InvariantCulture, $"<td>{DocumentRenderer.Escape(item.Name)}</td>");
            builder.Append(CultureInfo.InvariantCulture,
                $"<td class=\"num\">{DashboardRules.Quantity(item.Quantity)}</td>");
            builder.Append(CultureInfo.InvariantCulture,
                $"<td class=\"num\">{DashboardRules.Money(item.Revenue)}</td>");
            builder.Append(CultureInfo.InvariantCulture,
                $"<td class=\"num\">{DashboardRules.Money(item.Margin)}</td></tr>");
        }
        builder.Append("</tbody></table>");
        return builder.ToString();
    }

    /// <summary>Пара “подпись — значение” карточки метрик.</summary>
    private static void Row(StringBuilder builder, string title, string value) =>
        builder.Append(CultureInfo.InvariantCulture,
            $"<tr><td>{title}</td><td class=\"value\">{value}</td></tr>");

    /// <summary>
    /// Converting to business time first means an instant shortly after midnight UTC can print as a
    /// different calendar day than its UTC date. The dots in the format are literal, not culture
    /// separators.
    /// </summary>
    private static string Day(DateTimeOffset value) => BusinessTime.ToBusiness(value).ToString("dd.MM.yyyy");

    private static string Moment(DateTimeOffset value) => BusinessTime.ToBusiness(value).ToString("dd.MM.yyyy HH:mm");

    /// <summary>
    /// Sets a zero-margin A4 page and a 210 by 297 mm white sheet on a grey background; in print
    /// the background turns white and the minimum height is removed. The markup ends with the sheet
    /// div still open.
    /// </summary>
    private static string Head() => """
<!DOCTYPE html>
<html lang="ru">
<head>
<meta charset="UTF-8">
<style>
  @page { size: A4; margin: 0; }
  html, body { margin: 0; padding: 0; }
  body { font-family: "Segoe UI", Arial, sans-serif; font-size: 10pt; color: #111; background: #eceff3;
         -webkit-print-color-adjust: exact; print-color-adjust: exact; }
  .sheet { width: 210mm; min-height: 297mm; box-sizing: border-box; padding: 14mm 12mm;
           margin: 0 auto; background: #fff; }
  h1 { font-size: 17pt; margin: 0 0 1mm; }
  h2 { font-size: 12pt; margin: 8mm 0 3mm; }
  p { margin: 0; }
  .period { color: #444; margin-bottom: 6mm; }
  table { border-collapse: collapse; width: 100%; }
  table.metrics td { padding: 1.8mm 0; border-bottom: 1px solid #e4e4e4; }
  table.metrics td.value { text-align: right; font-weight: 600; white-space: nowrap; }
  table.top th, table.top td { border: 1px solid #cfcfcf; padding: 1.4mm 2mm; vertical-align: top; }
  table.top th { background: #f2f2f2; text-align: left; font-weight: 600; }
  table.top td.num, table.top th.num { text-align: right; white-space: nowrap; }
  table.top .idx { width: 8mm; text-align: right; color: #666; }
  .note { color: #666; font-size: 9pt; margin-top: 2mm; }
  footer { margin-top: 8mm; color: #666; font-size: 9pt; }
  @media print { body { background: #fff; } .sheet { margin: 0; min-height: 0; } }
</style>
</head>
<body>
<div class="sheet">
""";
}
