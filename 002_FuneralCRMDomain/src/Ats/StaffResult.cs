namespace FuneralCRM.Domain.Ats;

/// <summary>
/// Строка ведомости по менеджерам: число закрытых заказов и выручка.
/// </summary>
public sealed record StaffResult(string Name, int ClosedOrders, long Revenue);
