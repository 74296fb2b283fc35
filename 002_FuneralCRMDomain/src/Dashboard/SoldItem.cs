namespace FuneralCRM.Domain.Dashboard;

/// <summary>Проданная позиция заказа для дашборда.</summary>
public sealed record SoldItem(
    long Id,
    long OrderId,
    long ProductId,
    string Name,
    long UnitPrice,
    long UnitCost,
    double Quantity);
