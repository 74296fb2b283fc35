/*
 * Lists the per-employee pay scheme codes with display titles. Also holds a staff member's chosen
 * scheme, rates and coefficient, which default to the DEFAULT scheme, zero rates and a coefficient
 * of one.
 */
namespace FuneralCRM.Domain.Salary;

/// <summary>Справочник типов выплат сотрудника.</summary>
public static class SalaryTypes
{
    public const string Default = "DEFAULT";
    public const string Fixed = "FIXED";
    public const string PercentOrder = "PERCENT_ORDER";
    public const string PercentServices = "PERCENT_SERVICES";
    public const string Mixed = "MIXED";

    /// <summary>
    /// A new array is built on every access, in the same order as the constants.
    /// </summary>
    public static IReadOnlyList<string> All =>
        [Default, Fixed, PercentOrder, PercentServices, Mixed];

    /// <summary>
    /// DEFAULT has no arm of its own, so it shares the base-rates title with every unknown code.
    /// </summary>
    public static string Title(string type) => type switch
    {
        Fixed => "Фиксированная сумма",
        PercentOrder => "Процент от заказа",
        PercentServices => "Процент от услуг",
        Mixed => "Фикс + процент",
        _ => "Базовые ставки",
    };
}

public sealed record StaffSalarySettings(
    string StaffId,
    string StaffName,
    string SalaryType = SalaryTypes.Default,
    long FixedAmount = 0,
    double PercentOfOrder = 0,
    double PercentOfServices = 0,
    double PersonalCoefficient = 1,
    bool IsActive = true,
    string? Notes = null,
    DateTimeOffset UpdatedAt = default,
    bool PendingUpload = false);
