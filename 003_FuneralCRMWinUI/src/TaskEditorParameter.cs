using FuneralCRM.Application.Authentication;
using FuneralCRM.Domain.Tasks;

namespace FuneralCRM.WinUI;

/// <summary>
/// Параметр открытия редактора задачи.
/// </summary>
public sealed class TaskEditorParameter
{
    /// <summary>
    /// Create mode passes null for editing; orderId only matters in create mode, and it may still
    /// be null when the new task is not tied to an order.
    /// </summary>
    public TaskEditorParameter(
        AuthSession session,
        long? orderId = null,
        TaskRecord? editing = null)
    {
        Session = session;
        OrderId = orderId;
        Editing = editing;
    }

    /// <summary>
    /// Session is stored as given, with no null check.
    /// </summary>
    public AuthSession Session { get; }

    /// <summary>Заказ, к которому привязывается создаваемая задача (для режима создания).</summary>
    public long? OrderId { get; }

    /// <summary>Существующая задача для правки (null = создание новой).</summary>
    public TaskRecord? Editing { get; }
}
