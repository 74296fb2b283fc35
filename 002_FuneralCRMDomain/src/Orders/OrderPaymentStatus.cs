namespace FuneralCRM.Domain.Orders;

/// <summary>
/// Payment state of an order.
/// </summary>
public enum OrderPaymentStatus
{
    /// <summary>
    /// Partial means some payment was recorded but the order is not fully paid.
    /// </summary>
    Unpaid,
    Partial,
    Paid
}
