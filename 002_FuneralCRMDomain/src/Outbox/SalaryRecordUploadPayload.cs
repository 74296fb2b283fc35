namespace FuneralCRM.Domain.Outbox;

/// <summary>
/// Payload for SALARY_RECORD_UPLOAD outbox ops (a staff salary entry).
/// </summary>
public sealed record SalaryRecordUploadPayload(
    long    RecordId,
    string  StaffId,
    string  StaffName,
    string  Type,
    long    Amount,
    string  Description,
    long    Date,
    string  CreatedBy,
    long    CreatedAt,
    bool    IsPaid,
    long?   PaidAt,
    long?   OrderId,
    long?   AssignmentId);
