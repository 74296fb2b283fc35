namespace FuneralCRM.Domain.Orders;

/// <summary>
/// Status filter for the orders list.
/// </summary>
public enum OrdersFilter { All, New, Active, Confirmed }
