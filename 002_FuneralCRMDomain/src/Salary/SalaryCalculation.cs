/*
 * A computed salary amount, its kind tag and a newline-joined breakdown.
 */
namespace FuneralCRM.Domain.Salary;

public sealed record SalaryCalculation(long Amount, string Kind, string Breakdown);
