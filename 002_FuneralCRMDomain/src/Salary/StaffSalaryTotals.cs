/*
 * A per-staff salary aggregate; Unpaid is Accrued minus Paid, and penalties are already counted in
 * Accrued.
 */
namespace FuneralCRM.Domain.Salary;

public sealed record StaffSalaryTotals(string StaffId, string StaffName, long Accrued, long Paid, long Penalties)
{
    public long Unpaid => Accrued - Paid;
}
