namespace FuneralCRM.Domain.Salary;

/// <summary>
/// Базовые ставки оплаты по типу услуги.
/// </summary>
public sealed record SalaryConfig(
    long Id,
    string ServiceType,
    string DisplayName,
    long FixedAmount,        // фикс. выплата за единицу работы
    double PercentOfOrder,   // % от суммы заказа
    double PercentOfService, // % от цены услуги
    bool IsActive,
    DateTimeOffset UpdatedAt,
    bool PendingUpload = false);
