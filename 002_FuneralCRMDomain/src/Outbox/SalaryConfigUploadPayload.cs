namespace FuneralCRM.Domain.Outbox;

/// <summary>
/// Payload for SALARY_CONFIG_UPLOAD outbox ops (a saved or updated SalaryConfig row).
/// </summary>
public sealed record SalaryConfigUploadPayload(
    long    ConfigId,
    string  ServiceType,
    string  DisplayName,
    long    FixedAmount,
    double  PercentOfOrder,
    double  PercentOfService,
    bool    IsActive,
    long    UpdatedAt);
