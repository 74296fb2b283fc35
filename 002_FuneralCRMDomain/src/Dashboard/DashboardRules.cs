using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using FuneralCRM.Domain.Security;

namespace FuneralCRM.Domain.Dashboard;

/// <summary>
/// Заказ для отчётов. Этой минимальной формы достаточно, чтобы считать выручку и
/// затраты заказа.
/// </summary>
public sealed record ReportOrder(
    long Id,
    string Status,
    long TotalPrice,
    long AdditionalExpenses,
    DateTimeOffset CreatedAt);

/// <summary>Строка топа продаваемых товаров за период.</summary>
public sealed record TopProduct(string Name, double Quantity, long Revenue, long Margin);

/// <summary>Показатели дашборда за выбранный период.</summary>
public sealed record DashboardMetrics(
    int Leads,
    int Orders,
    double ConversionPercent,
    long Revenue,
    long Cost,
    long Margin,
    int OrdersWithRevenue,
    long AverageCheck,
    IReadOnlyList<TopProduct> Top);

public static class DashboardRules
{
    /// <summary>
    /// Сколько хранится необработанная заявка.
    /// </summary>
    public static readonly TimeSpan RequestsLifetime = TimeSpan.FromDays(7);

    public const string DoneStatus = "DONE";

    /// <summary>
    /// Дашборд открывается только администратору и только при включённом
    /// бизнес-правиле.
    /// </summary>
    public static bool CanOpen(UserRole role, bool gateOpen) =>
        role == UserRole.Admin && gateOpen;

    /// <summary>
    /// Выручка заказа. У завершённого заказа из суммы заказа и оплаты берётся
    /// большая; у остальных выручкой считается оплаченное.
    /// </summary>
    public static long RevenueOf(ReportOrder order, long paid)
    {
        ArgumentNullException.ThrowIfNull(order);
        // The status comparison ignores case. For a done order with total 10000 and 12000 paid,
        // revenue is 12000.
        return string.Equals(order.Status, DoneStatus, StringComparison.OrdinalIgnoreCase)
            ? Math.Max(order.TotalPrice, paid)
            : paid;
    }

    /// <summary>
    /// Себестоимость позиции. Если у самой позиции она не заполнена, берётся
    /// себестоимость товара.
    /// </summary>
    public static long CostOf(SoldItem item, IReadOnlyDictionary<long, long> productCost)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(productCost);
        // A unit cost of zero or less falls back to the product cost, which is 0 for an unknown
        // product. The result is rounded after multiplying by the quantity.
        return Round((item.UnitCost > 0
            ? item.UnitCost
            : productCost.GetValueOrDefault(item.ProductId)) * item.Quantity);
    }

    public static DashboardMetrics Calculate(
        IReadOnlyList<ReportOrder> orders,
        IReadOnlyDictionary<long, long> paidByOrder,
        IReadOnlyList<SoldItem> items,
        IReadOnlyDictionary<long, long> productCost,
        IReadOnlyList<(long? OrderId, long Amount, DateTimeOffset PaidAt)> salary,
        int leads,
        DateTimeOffset from,
        DateTimeOffset to,
        int topLimit = 50)
    {
        ArgumentNullException.ThrowIfNull(orders);
        ArgumentNullException.ThrowIfNull(paidByOrder);
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(salary);

        // Both period bounds are inclusive.
        var inPeriod = orders.Where(order => order.CreatedAt >= from && order.CreatedAt <= to).ToArray();
        var ids = inPeriod.Select(order => order.Id).ToHashSet();

        var revenue = inPeriod.Sum(order => RevenueOf(order, paidByOrder.GetValueOrDefault(order.Id)));
        // Only orders with positive revenue count here, and the average check divides by this
        // count rather than by all orders. For example, revenue 3000 from 2 such orders out of 5
        // gives an average of 1500.
        var sold = inPeriod.Count(order => RevenueOf(order, paidByOrder.GetValueOrDefault(order.Id)) > 0);

        var soldItems = items.Where(item => ids.Contains(item.OrderId)).ToArray();
        var cost = soldItems.Sum(item => CostOf(item, productCost));
        var expenses = inPeriod.Sum(order => order.AdditionalExpenses);
        // Выплата, привязанная к заказу, относится к затратам этого заказа.
        // Выплата без заказа относится к периоду, в котором она сделана.
        var wages = salary
            .Where(record => record.OrderId is { } id ? ids.Contains(id) : record.PaidAt >= from && record.PaidAt <= to)
            .Sum(record => record.Amount);
        var total = cost + expenses + wages;

        return new DashboardMetrics(
            leads,
            inPeriod.Length,
            leads > 0 ? inPeriod.Length / (double)leads * 100d : 0d,
            revenue,
            total,
            revenue - total,
            sold,
            sold == 0 ? 0 : revenue / sold,
            Top(soldItems, productCost, topLimit));
    }

    public static IReadOnlyList<TopProduct> Top(
        IReadOnlyList<SoldItem> items,
        IReadOnlyDictionary<long, long> productCost,
        int limit = 50)
    {
        // Groups by exact, case-sensitive name, so different products with the same name merge
        // into one row.
        var rows = items.GroupBy(item => item.Name, StringComparer.Ordinal)
            .Select(group =>
            {
                var revenue = Round(group.Sum(item => item.UnitPrice * item.Quantity));
                return new TopProduct(
                    group.Key,
                    group.Sum(item => item.Quantity),
                    revenue,
                    revenue - group.Sum(item => CostOf(item, productCost)));
            })
            .OrderByDescending(product => product.Revenue)
            .Take(limit);
        return [.. rows];
    }

    /// <summary>
    /// Пояснение к конверсии, если период длиннее срока хранения заявок.
    /// </summary>
    public static string? LeadsNote(DateTimeOffset from, DateTimeOffset now)
    {
        // Strictly longer than the lifetime. The text repeats 7 days and must match
        // RequestsLifetime.
        return now - from > RequestsLifetime
            ? "заявки хранятся 7 дней, за больший период конверсия неполная"
            : null;
    }

    public static string Money(long kopecks) => Domain.Money.Format(kopecks);

    public static string Percent(double value) =>
        value.ToString("0.#", CultureInfo.GetCultureInfo("ru-RU")) + "%";

    public static string Quantity(double value) => value.ToString("0.##", CultureInfo.GetCultureInfo("ru-RU"));

    /// <summary>
    /// Rounds halves upward, so 2.5 becomes 3 and -2.5 becomes -2, rather than rounding to even.
    /// </summary>
    private static long Round(double value) => (long)Math.Floor(value + 0.5);
}
