using System.Collections.Generic;

namespace FuneralCRM.Domain.Orders
{
    /// <summary>
    /// Public order plan model is intentionally UI-independent.
    /// </summary>
    /// <summary>
    /// Phone carries the dialable number for Phone fields, kept apart from Value; it defaults to
    /// null for Text.
    /// </summary>
    public sealed record OrderPlanField(string Label, string Value, OrderPlanFieldKind Kind = OrderPlanFieldKind.Text, string? Phone = null);
    public sealed record OrderPlanSection(string Title, IReadOnlyList<OrderPlanField> Fields);
    public sealed record OrderPlan(string Title, string Subtitle, IReadOnlyList<OrderPlanSection> Sections);
}
