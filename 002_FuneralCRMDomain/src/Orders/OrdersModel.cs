namespace FuneralCRM.Domain.Orders;

/// <summary>
/// Section tabs inside the order details card. The values are frozen — never renumber, append-only.
/// </summary>
public enum OrderDetailsTab
{
    /// <summary>
    /// Explicit numbers pin each tab; Plan, Workers and Files were appended after Items.
    /// </summary>
    Payments = 0,
    Items = 1,
    /// <summary>«План» tab.</summary>
    Plan = 2,
    /// <summary>«Рабочие» tab.</summary>
    Workers = 3,
    /// <summary>«Файлы» tab — per-order attachments.</summary>
    Files = 4,
}

public enum OrderPlanFieldKind
{
    Text,
    Phone,
    Navigation
}
