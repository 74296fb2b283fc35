namespace FuneralCRM.Application.CoreApi;

/// <summary>Запись ведомости. <c>AmountCents</c> в копейках.</summary>
public sealed record CoreSalaryRecord(
    string Id,
    string StaffId,
    string? AssignmentId,
    string? OrderId,
    string Type,
    long AmountCents,
    string? Description,
    DateTimeOffset? Date,
    bool IsPaid,
    DateTimeOffset? PaidAt,
    string? PaymentReference,
    long Version);

/// <summary>Оклад сотрудника: фиксированная сумма в копейках и формула процента.</summary>
public sealed record CoreStaffPayroll(
    string StaffId,
    string SalaryType,
    long FixedCents,
    double PercentOfOrder,
    double Coefficient,
    long Version,
    string? StaffName = null);
