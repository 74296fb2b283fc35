/*
 * Turns call records, request timestamps and orders into a dashboard snapshot for one period.
 * Range fixes a business-time window that ends at the close of the current business day. Buckets
 * cuts that same window into hourly, daily or monthly slices. Calculate filters each input to the
 * window, counts each slice, and sums revenue and a top-five staff list. The conversion ratios are
 * computed on the snapshot itself.
 */
using FuneralCRM.Domain.Security;
using FuneralCRM.Domain.Time;

namespace FuneralCRM.Domain.Ats;

public enum AnalyticsPeriod { Day, Week, Month, Year }

public sealed record AnalyticsBucket(string Label, int Calls, int Requests, int Orders);
public sealed record AnalyticsSnapshot(
    int TotalCalls, int MissedCalls, int UniqueClients, int TotalRequests, int TotalOrders, long Revenue,
    IReadOnlyList<AnalyticsBucket> Buckets, IReadOnlyList<StaffResult> TopStaff)
{
    /// <summary>
    /// Each ratio returns 0 instead of dividing by zero. For example, 40 calls and 10 requests give
    /// 25.0.
    /// </summary>
    public double CallToRequestPercent => TotalCalls == 0 ? 0 : TotalRequests * 100.0 / TotalCalls;
    public double RequestToOrderPercent => TotalRequests == 0 ? 0 : TotalOrders * 100.0 / TotalRequests;
    public double OverallPercent => TotalCalls == 0 ? 0 : TotalOrders * 100.0 / TotalCalls;
}

public static class AnalyticsRules
{
    public const string DoneStatus = "DONE";

    /// <summary>
    /// Only admins pass, and only while the caller-supplied gate flag is true.
    /// </summary>
    public static bool CanOpen(UserRole role, bool gateOpen) => role == UserRole.Admin && gateOpen;

    public static string PeriodTitle(AnalyticsPeriod period) => period switch
    {
        AnalyticsPeriod.Day => "День",
        AnalyticsPeriod.Week => "Неделя",
        AnalyticsPeriod.Month => "Месяц",
        _ => "Год",
    };

    public static (DateTimeOffset From, DateTimeOffset To) Range(AnalyticsPeriod period, DateTimeOffset now)
    {
        var business = BusinessTime.ToBusiness(now).Date;
        // One tick before the next business midnight, so the window is inclusive at both ends and
        // covers all of today.
        var to = BusinessTime.FromBusiness(business.AddDays(1)).AddTicks(-1);
        // Week and Month include today, so -6 and -29 give 7 and 30 days. Year starts on the first
        // of the month eleven months back, giving 12 whole months that include the current one.
        var start = period switch
        {
            AnalyticsPeriod.Day => business,
            AnalyticsPeriod.Week => business.AddDays(-6),
            AnalyticsPeriod.Month => business.AddDays(-29),
            _ => new DateTime(business.Year, business.Month, 1).AddMonths(-11),
        };
        return (BusinessTime.FromBusiness(start), to);
    }

    public static IReadOnlyList<(string Label, DateTimeOffset From, DateTimeOffset ToExclusive)> Buckets(
        AnalyticsPeriod period, DateTimeOffset now)
    {
        // The start is converted back to business local time, so bucket steps add calendar hours,
        // days and months on that clock and labels read in local terms.
        var from = BusinessTime.ToBusiness(Range(period, now).From).DateTime;
        var buckets = new List<(string Label, DateTimeOffset From, DateTimeOffset ToExclusive)>();
        switch (period)
        {
            case AnalyticsPeriod.Day:
                // Each bucket ends where the next one begins, so the slices tile the window with
                // no gaps; the last slice ends at the next midnight.
                for (var hour = 0; hour < 24; hour++)
                {
                    var start = from.AddHours(hour);
                    buckets.Add((start.ToString("HH"), BusinessTime.FromBusiness(start), BusinessTime.FromBusiness(start.AddHours(1))));
                }
                break;
            case AnalyticsPeriod.Week or AnalyticsPeriod.Month:
                var days = period == AnalyticsPeriod.Week ? 7 : 30;
                for (var day = 0; day < days; day++)
                {
                    var start = from.AddDays(day);
                    // Week slices are labelled by weekday and Month slices by day and month
                    // number.
                    var label = period == AnalyticsPeriod.Week ? DayLabel(start.DayOfWeek) : start.ToString("d.MM");
                    buckets.Add((label, BusinessTime.FromBusiness(start), BusinessTime.FromBusiness(start.AddDays(1))));
                }
                break;
            default:
                for (var month = 0; month < 12; month++)
                {
                    var start = from.AddMonths(month);
                    buckets.Add((MonthLabel(start.Month), BusinessTime.FromBusiness(start), BusinessTime.FromBusiness(start.AddMonths(1))));
                }
                break;
        }
        return buckets;
    }

    /// <summary>Выручка: закрытый заказ не меньше полной цены, прочие — по реальным платежам.</summary>
    public static AnalyticsSnapshot Calculate(
        IEnumerable<CallRecord> calls,
        IEnumerable<DateTimeOffset> requests,
        IEnumerable<FunnelOrder> orders,
        IReadOnlyDictionary<long, long> paidByOrderId,
        AnalyticsPeriod period,
        DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(calls);
        ArgumentNullException.ThrowIfNull(requests);
        ArgumentNullException.ThrowIfNull(orders);
        ArgumentNullException.ThrowIfNull(paidByOrderId);
        var (from, to) = Range(period, now);
        // The window check is inclusive here, but buckets use exclusive upper ends, so a moment
        // inside the window lands in exactly one bucket.
        var callList = calls.Where(call => call.CreatedAt >= from && call.CreatedAt <= to).ToArray();
        var requestList = requests.Where(moment => moment >= from && moment <= to).ToArray();
        var orderList = orders.Where(order => order.CreatedAt >= from && order.CreatedAt <= to).ToArray();

        var buckets = Buckets(period, now).Select(bucket => new AnalyticsBucket(
            bucket.Label,
            callList.Count(call => call.CreatedAt >= bucket.From && call.CreatedAt < bucket.ToExclusive),
            requestList.Count(moment => moment >= bucket.From && moment < bucket.ToExclusive),
            orderList.Count(order => order.CreatedAt >= bucket.From && order.CreatedAt < bucket.ToExclusive))).ToArray();
        // Clients are counted by the last nine digits of the caller phone, so differently
        // formatted numbers with the same ending count once. Calls with no digits are skipped.
        var uniqueClients = callList.Select(call => Tail(call.CallerPhone)).Where(tail => tail.Length > 0).Distinct(StringComparer.Ordinal).Count();
        // An order with no payment entry counts as 0 paid.
        var revenue = orderList.Sum(order => RevenueOf(order, paidByOrderId.GetValueOrDefault(order.Id)));
        // Only DONE orders with a responsible name count. Names are trimmed and grouped
        // case-insensitively, and the first order's spelling is shown. Staff are ranked by closed
        // orders and then by revenue, keeping five.
        var staff = orderList
            .Where(order => string.Equals(order.Status, DoneStatus, StringComparison.OrdinalIgnoreCase))
            .Where(order => !string.IsNullOrWhiteSpace(order.ResponsibleName))
            .GroupBy(order => order.ResponsibleName.Trim(), StringComparer.CurrentCultureIgnoreCase)
            .Select(group => new StaffResult(
                group.First().ResponsibleName.Trim(),
                group.Count(),
                group.Sum(order => RevenueOf(order, paidByOrderId.GetValueOrDefault(order.Id)))))
            .OrderByDescending(staff => staff.ClosedOrders).ThenByDescending(staff => staff.Revenue).Take(5).ToArray();
        return new AnalyticsSnapshot(
            callList.Length, callList.Count(CallLogRules.IsMissed), uniqueClients,
            requestList.Length, orderList.Length, revenue, buckets, staff);
    }

    /// <summary>
    /// A DONE order earns the larger of price and payments: price 50000 with 30000 paid gives
    /// 50000, and with 60000 paid gives 60000. Any other status earns only what was paid.
    /// </summary>
    private static long RevenueOf(FunnelOrder order, long paid) =>
        string.Equals(order.Status, DoneStatus, StringComparison.OrdinalIgnoreCase)
            ? Math.Max(order.TotalPrice, paid)
            : paid;

    private static string Tail(string? phone)
    {
        var digits = new string((phone ?? string.Empty).Where(char.IsAsciiDigit).ToArray());
        // Keeps at most the last nine digits. Shorter digit strings come back whole, and no digits
        // give an empty string.
        return digits[^Math.Min(9, digits.Length)..];
    }

    /// <summary>
    /// Sunday is reached through the default arm.
    /// </summary>
    private static string DayLabel(DayOfWeek day) => day switch
    {
        DayOfWeek.Monday => "Пн", DayOfWeek.Tuesday => "Вт", DayOfWeek.Wednesday => "Ср", DayOfWeek.Thursday => "Чт",
        DayOfWeek.Friday => "Пт", DayOfWeek.Saturday => "Сб", _ => "Вс",
    };

    /// <summary>
    /// December is reached through the default arm.
    /// </summary>
    private static string MonthLabel(int month) => month switch
    {
        1 => "янв", 2 => "фев", 3 => "мар", 4 => "апр", 5 => "май", 6 => "июн",
        7 => "июл", 8 => "авг", 9 => "сен", 10 => "окт", 11 => "ноя", _ => "дек",
    };
}
