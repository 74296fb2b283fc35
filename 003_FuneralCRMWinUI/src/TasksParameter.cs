using FuneralCRM.Application.Authentication;

namespace FuneralCRM.WinUI;

/// <summary>Аргумент навигации в «Задачи»: сессия и, при переходе из заказа, его номер.</summary>
public sealed class TasksParameter(AuthSession session, long? orderId = null)
{
    /// <summary>
    /// Always set; pages opened with it rely on a live session.
    /// </summary>
    public AuthSession Session { get; } = session;

    /// <summary>
    /// Null when the screen is opened from outside an order.
    /// </summary>
    public long? OrderId { get; } = orderId;
}
