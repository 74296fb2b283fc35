namespace FuneralCRM.Domain.Ats;

/// <summary>
/// Render helpers for the telephony-health view — pure functions shared by
/// the staff panel and the admin summary (tile, rows, URL).
/// </summary>
public static class AtsHealthRules
{
    /// <summary>
    /// The <c>GET /api/health</c> URL for an AITS base URL — the settings
    /// store the base URL without the path, and values may come with a
    /// trailing slash; trimmed and normalised to the absolute health URL.
    /// Empty/blank input returns empty — the caller treats that as "nothing
    /// configured".
    /// </summary>
    public static string HealthUrl(string baseUrl)
    {
        var trimmed = (baseUrl ?? string.Empty).Trim().TrimEnd('/');
        return trimmed.Length == 0 ? string.Empty : trimmed + "/api/health";
    }

    /// <summary>The Russian row label for a health component name.</summary>
    public static string Label(string name) => name switch
    {
        "asterisk" => "Asterisk (AMI)",
        "goip" => "GoIP: линия 1, входящие",
        "goipOutbound" => "GoIP: линия 2, исходящие",
        "recordings" => "Диск с записями",
        "storage" => "Выгрузка записей",
        "operatorFallback" => "Резерв оператора",
        _ => name,
    };

    /// <summary>The Russian label for a component <c>status</c> value.</summary>
    public static string StatusLabel(string status) => status switch
    {
        "ok" => "в порядке",
        "connected" => "на связи",
        "disconnected" => "нет связи",
        "available" => "доступна",
        "unavailable" => "недоступна",
        "ami_disconnected" => "нет связи с Asterisk",
        "error" => "ошибка",
        "confirmed" => "подтверждён",
        "partial_unavailable_confirmed" => "подтверждён частично",
        "not_confirmed" => "не подтверждён",
        _ => status,
    };

    /// <summary>
    /// The components in the fixed staff-panel order (asterisk, goip,
    /// goipOutbound, recordings, storage, operatorFallback, then whatever
    /// else); ties, including all unknown names, are sorted by name (ordinal).
    /// </summary>
    public static IReadOnlyList<AtsHealthComponent> Ordered(
        IEnumerable<AtsHealthComponent> components)
    {
        ArgumentNullException.ThrowIfNull(components);
        string[] order = ["asterisk", "goip", "goipOutbound", "recordings", "storage", "operatorFallback"];
        var ordered = components
            .OrderBy(component =>
            {
                // Unknown names map to order.Length, so they all sort after the six known nodes
                // and are then ordered among themselves by the ordinal ThenBy.
                var index = Array.IndexOf(order, component.Name);
                return index < 0 ? order.Length : index;
            })
            .ThenBy(component => component.Name, StringComparer.Ordinal)
            .ToList();
        // Materialises into a fresh list, so callers never hold the LINQ list built above and
        // cannot cast back to mutate it.
        return [.. ordered];
    }

    /// <summary>The overall-state tile caption the panel/summary show.</summary>
    public static string Tile(AtsHealth health)
    {
        ArgumentNullException.ThrowIfNull(health);
        if (!health.Reachable)
        {
            return "Сервер не отвечает";
        }

        // The overall verdict is trusted over component detail: a true Ok gives "В порядке" even
        // if some component reports not ok.
        if (health.Ok)
        {
            return "В порядке";
        }

        // Only the two GoIP lines are named in the tile; when both fail, the caption reads "Сбой:
        // линия 1 и линия 2", in component order.
        var failedLines = health.Components
            .Where(component => (component.Name is "goip" or "goipOutbound") && !component.Ok)
            .Select(component => component.Name == "goip" ? "линия 1" : "линия 2")
            .ToArray();
        if (failedLines.Length > 0)
        {
            return "Сбой: " + string.Join(" и ", failedLines);
        }

        // Asterisk is checked only after the lines, so a failing line wins the tile even when AMI
        // is also down.
        return health.Components.Any(
                component => component.Name == "asterisk" && !component.Ok)
            ? "Нет связи с Asterisk"
            : "Сбой на сервере";
    }

    /// <summary>
    /// The one-line summary the admin AITS card shows next to its tile: the
    /// reason an unreachable server gave, "Все узлы АТС в порядке" for fully
    /// healthy nodes, otherwise the failing components' labels joined.
    /// </summary>
    public static string Summary(AtsHealth health)
    {
        ArgumentNullException.ThrowIfNull(health);
        if (!health.Reachable)
        {
            // An unreachable snapshot with no ErrorMessage falls back to a fixed caption, so the
            // summary is never null.
            return health.ErrorMessage ?? "Сервер АТС не отвечает";
        }

        if (health.Ok)
        {
            return "Все узлы АТС в порядке";
        }

        // Unknown component names pass through Label unchanged; with Ok false and no components,
        // the result is just "Проблемы: " with nothing after it.
        var failed = health.Components.Where(component => !component.Ok).Select(component => Label(component.Name));
        return "Проблемы: " + string.Join(", ", failed);
    }
}
