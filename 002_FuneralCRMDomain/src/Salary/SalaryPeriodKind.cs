/*
 * Names the salary periods: today, week, month, or all time.
 */
namespace FuneralCRM.Domain.Salary;

public enum SalaryPeriodKind
{
    Today,
    Week,
    Month,
    All
}
