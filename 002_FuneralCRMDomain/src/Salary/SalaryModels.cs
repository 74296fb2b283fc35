/*
 * Computes the salary for an order from either personal staff settings or a shared config, and
 * returns the amount with a readable breakdown. Calculate picks the personal path for any salary
 * type other than DEFAULT. Otherwise it uses the config with the personal coefficient, and with
 * neither it returns a zero MANUAL entry. Each part is rounded half up, and the coefficient is
 * applied last to the summed total. The file also totals salary records per staff member, filters
 * them by date and builds business-time period ranges.
 */
using System.Globalization;
using FuneralCRM.Domain.Time;

namespace FuneralCRM.Domain.Salary;

public static class SalaryRules
{
    public const string Personal = "PERSONAL";
    public const string Base = "BASE";
    public const string Manual = "MANUAL";

    /// <summary>
    /// Only admins can open the salary screens, and only while the gate flag is true.
    /// </summary>
    public static bool CanOpen(Security.UserRole role, bool gateOpen) =>
        role == Security.UserRole.Admin && gateOpen;

    public static SalaryCalculation Calculate(
        StaffSalarySettings? settings,
        SalaryConfig? config,
        long orderTotalAmount,
        long? servicesAmount)
    {
        // Settings typed DEFAULT fall through to the config but still supply their coefficient;
        // when settings are null the coefficient is 1.
        if (settings is not null && settings.SalaryType != "DEFAULT")
        {
            return ByPersonal(settings, orderTotalAmount, servicesAmount);
        }

        return config is not null
            ? ByConfig(config, orderTotalAmount, servicesAmount, settings?.PersonalCoefficient ?? 1)
            : new SalaryCalculation(0, Manual, "Настройки не найдены, введите сумму вручную");
    }

    private static SalaryCalculation ByPersonal(
        StaffSalarySettings settings,
        long orderTotalAmount,
        long? servicesAmount)
    {
        long total = 0;
        var parts = new List<string>();

        // An unknown salary type matches no case, so the total stays 0 and only a coefficient line
        // can appear.
        switch (settings.SalaryType)
        {
            case "FIXED":
                total = settings.FixedAmount;
                parts.Add("Фикс: " + Money(settings.FixedAmount));
                break;
            case "PERCENT_ORDER":
            {
                var amount = Round(orderTotalAmount * settings.PercentOfOrder);
                total = amount;
                parts.Add($"{Percent(settings.PercentOfOrder)} от заказа: {Money(amount)}");
                break;
            }
            case "PERCENT_SERVICES":
            {
                // Without a services amount the whole order total is the base, e.g. 10000 at 0.1
                // gives 1000.
                var amount = Round((servicesAmount ?? orderTotalAmount) * settings.PercentOfServices);
                total = amount;
                parts.Add($"{Percent(settings.PercentOfServices)} от услуг: {Money(amount)}");
                break;
            }
            case "MIXED":
            {
                total = settings.FixedAmount;
                parts.Add("Фикс: " + Money(settings.FixedAmount));
                if (settings.PercentOfOrder > 0)
                {
                    var amount = Round(orderTotalAmount * settings.PercentOfOrder);
                    total += amount;
                    parts.Add($"+ {Percent(settings.PercentOfOrder)} от заказа: {Money(amount)}");
                }
                // Unlike PERCENT_SERVICES, MIXED skips the services share when servicesAmount is
                // null and does not fall back to the order total.
                if (settings.PercentOfServices > 0 && servicesAmount is { } serviceAmount)
                {
                    var amount = Round(serviceAmount * settings.PercentOfServices);
                    total += amount;
                    parts.Add($"+ {Percent(settings.PercentOfServices)} от услуг: {Money(amount)}");
                }
                break;
            }
        }

        total = ApplyCoefficient(total, settings.PersonalCoefficient, parts, "коэф.");
        return new SalaryCalculation(total, Personal, string.Join('\n', parts));
    }

    private static SalaryCalculation ByConfig(
        SalaryConfig config,
        long orderTotalAmount,
        long? servicesAmount,
        double personalCoefficient)
    {
        // The fixed amount counts toward the total even when it is zero or negative, but it is
        // listed only when positive.
        long total = config.FixedAmount;
        var parts = new List<string>();
        if (config.FixedAmount > 0)
        {
            parts.Add($"Фикс ({config.DisplayName}): {Money(config.FixedAmount)}");
        }
        if (config.PercentOfOrder > 0)
        {
            var amount = Round(orderTotalAmount * config.PercentOfOrder);
            total += amount;
            parts.Add($"+ {Percent(config.PercentOfOrder)} от заказа: {Money(amount)}");
        }
        if (config.PercentOfService > 0 && servicesAmount is { } serviceAmount)
        {
            var amount = Round(serviceAmount * config.PercentOfService);
            total += amount;
            parts.Add($"+ {Percent(config.PercentOfService)} от услуг: {Money(amount)}");
        }

        total = ApplyCoefficient(total, personalCoefficient, parts, "персональный коэф.");
        return new SalaryCalculation(total, Base, string.Join('\n', parts));
    }

    private static long ApplyCoefficient(long total, double coefficient, List<string> parts, string title)
    {
        // An exact 1 leaves the total and breakdown untouched; otherwise, e.g. 0.5 on 1001 rounds
        // to 501 and adds a line.
        if (coefficient == 1) return total;
        var result = Round(total * coefficient);
        parts.Add($"× {title} {coefficient.ToString("0.##", CultureInfo.GetCultureInfo("ru-RU"))}: {Money(result)}");
        return result;
    }

    public static IReadOnlyList<StaffSalaryTotals> Totals(IEnumerable<SalaryRecord> records)
    {
        ArgumentNullException.ThrowIfNull(records);
        // Grouping by StaffId is ordinal, so IDs that differ only in case stay separate. The name
        // is the last non-blank one in input order. Paid counts only paid records. Penalties sums
        // PENALTY records, which are also included in Accrued. Results are ordered by highest
        // unpaid first, with ties broken by name, ignoring case.
        return records.GroupBy(record => record.StaffId, StringComparer.Ordinal)
            .Select(group => new StaffSalaryTotals(
                group.Key,
                group.Select(record => record.StaffName).LastOrDefault(name => !string.IsNullOrWhiteSpace(name)) ?? "Без имени",
                group.Sum(record => record.Amount),
                group.Where(record => record.IsPaid).Sum(record => record.Amount),
                group.Where(record => record.Type == "PENALTY").Sum(record => record.Amount)))
            .OrderByDescending(totals => totals.Unpaid).ThenBy(totals => totals.StaffName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    public static IReadOnlyList<SalaryRecord> InPeriod(IEnumerable<SalaryRecord> records, DateTimeOffset from, DateTimeOffset to)
    {
        // Both bounds are inclusive, matching the last-tick end from SalaryPeriods.Range; the
        // newest records come first.
        var result = records.Where(record => record.Date >= from && record.Date <= to)
            .OrderByDescending(record => record.Date).ToList();
        return result;
    }

    /// <summary>
    /// Forces any input to be non-positive, so 500 and -500 both become -500.
    /// </summary>
    public static long PenaltyAmount(long amount) => -Math.Abs(amount);
    public static string Money(long kopecks) => Domain.Money.Format(kopecks);
    /// <summary>
    /// Converts to business time first, so the printed day is the business-local day.
    /// </summary>
    public static string DateTitle(DateTimeOffset value) => BusinessTime.ToBusiness(value).ToString("dd.MM.yyyy");
    /// <summary>
    /// Shows a whole percent using banker's rounding, so 0.125 displays as 12%.
    /// </summary>
    private static string Percent(double share) => ((int)Math.Round(share * 100)).ToString(CultureInfo.InvariantCulture) + "%";
    /// <summary>
    /// Rounds halves upward: 2.5 gives 3, and -2.5 gives -2.
    /// </summary>
    private static long Round(double value) => (long)Math.Floor(value + 0.5);
}

public static class SalaryPeriods
{
    public static (DateTimeOffset From, DateTimeOffset To) Range(SalaryPeriodKind kind, DateTimeOffset now)
    {
        var local = BusinessTime.ToBusiness(now).Date;
        // The end is one tick before the next business midnight, so the range covers the whole
        // current business day.
        var end = BusinessTime.FromBusiness(local.AddDays(1)).AddTicks(-1);
        var start = kind switch
        {
            SalaryPeriodKind.Today => BusinessTime.FromBusiness(local),
            SalaryPeriodKind.Week =>
                BusinessTime.FromBusiness(local.AddDays(-(((int)local.DayOfWeek + 6) % 7))),
            SalaryPeriodKind.Month =>
                BusinessTime.FromBusiness(new DateTime(local.Year, local.Month, 1)),
            _ => DateTimeOffset.UnixEpoch,
        };
        return (start, end);
    }

    public static string Title(SalaryPeriodKind kind) => kind switch
    {
        SalaryPeriodKind.Today => "Сегодня",
        SalaryPeriodKind.Week => "Неделя",
        SalaryPeriodKind.Month => "Месяц",
        _ => "Всё время",
    };
}
