namespace FuneralCRM.Domain.Outbox;

/// <summary>
/// Payload for STAFF_SALARY_SETTINGS_UPLOAD outbox ops (a saved StaffSalarySettings row).
/// </summary>
public sealed record StaffSalarySettingsUploadPayload(
    string  StaffId,
    string  StaffName,
    string  SalaryType,
    long    FixedAmount,
    double  PercentOfOrder,
    double  PercentOfServices,
    double  PersonalCoefficient,
    bool    IsActive,
    string  Notes,
    long    UpdatedAt);
