/*
 * Defines the salary ledger's entry type codes, their Russian display titles, and an immutable
 * record for one accrual or deduction line tied to a staff member. By default a record is unpaid,
 * linked to no order or assignment, and not pending upload.
 */
namespace FuneralCRM.Domain.Salary;

/// <summary>Операции с начислениями и выплатами зарплаты.</summary>
public static class SalaryRecordTypes
{
    public const string Work = "WORK";
    public const string Bonus = "BONUS";
    public const string Penalty = "PENALTY";
    public const string Adjustment = "ADJUSTMENT";

    /// <summary>
    /// Matching is exact and case-sensitive against the four constants, so any other string,
    /// including null, gets the generic accrual title.
    /// </summary>
    public static string Title(string type) => type switch
    {
        Work => "Работа",
        Bonus => "Премия",
        Penalty => "Штраф",
        Adjustment => "Правка",
        _ => "Начисление",
    };
}

public sealed record SalaryRecord(
    long Id,
    string StaffId,
    string StaffName,
    string Type,           // WORK | BONUS | PENALTY | ADJUSTMENT
    long Amount,           // + начисление, − штраф/списание
    string Description,
    DateTimeOffset Date,
    string CreatedBy,
    DateTimeOffset CreatedAt,
    bool IsPaid = false,   // выплачено?
    DateTimeOffset? PaidAt = null,
    long? OrderId = null,
    long? AssignmentId = null,
    bool PendingUpload = false);
