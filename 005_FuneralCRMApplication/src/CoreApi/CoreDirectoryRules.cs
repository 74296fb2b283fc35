using System.Linq;
using FuneralCRM.Domain.Orders;

namespace FuneralCRM.Application.CoreApi;

/// <summary>Rules for the editable contractor directory (project 134): the
/// cemetery-archive warning from the design brief, the two-state phone patch,
/// and the shared directory search.</summary>
public static class CoreDirectoryRules
{
    public const string CemeteryArchiveTitle = "Удалить кладбище?";
    public const string CemeteryArchiveText = "будет перенесено в архив общего справочника для всех организаций. Окончательное удаление подтверждает оператор платформы; уже оформленные заказы не изменятся.";
    public const string OpenClientCard = "Открыть карточку клиента";
    public const string NoOrders = "Нет заказов";

    /// <summary>The shared directory warning, naming the entity (brief: "Кладбище
    /// «Воскресенское» будет перенесено в архив общего справочника … Уже
    /// оформленные заказы не изменятся.").</summary>
    public static string CemeteryArchiveMessage(string name) =>
        $"Кладбище «{name.Trim()}» будет перенесено в архив общего справочника для всех организаций. Окончательное удаление подтверждает оператор платформы; уже оформленные заказы не изменятся.";

    /// <summary>Shared directory search: case- and whitespace-insensitive
    /// "contains" across every searchable field; a blank query matches all.</summary>
    public static bool Matches(string? query, params string[] fields)
    {
        // Both the query and every field go through the same normalisation, so the ordinal
        // comparison is case- and whitespace-insensitive only because of it. A null or blank query
        // normalises to empty and matches every row.
        var q = CoreOrdersList.Normalize(query);
        return q.Length == 0 || fields.Any(f => CoreOrdersList.Normalize(f).Contains(q, StringComparison.Ordinal));
    }

    /// <summary>Full cleartext customer phone for callers allowed to see
    /// phones, withheld for others. Masked values are never returned.</summary>
    public static string? ClientPhone(
        CoreDirectoryClient client,
        string serverRole,
        IEnumerable<string> permissions)
    {
        if (!CoreOrdersList.CanSeePhone(serverRole, permissions)) return null;
        var phone = client.Phone;
        // A value containing '*' is treated as already masked and withheld rather than shown, so
        // only unmasked numbers reach the caller.
        return !string.IsNullOrWhiteSpace(phone) && !phone.Contains('*') ? phone.Trim() : null;
    }

    /// <summary>Project 136 — the "create-entry" gesture action ontology.
    /// Cemetery creation is the only implementable family.</summary>
    public static bool CanCreate(string? section, bool canWrite) =>
        canWrite && section == "cemeteries";

    /// <summary>Project 136 — the server roles allowed to archive a cemetery:
    /// owner, agent and employee.</summary>
    public static bool CanArchiveCemetery(string serverRole)
    {
        // A null role becomes empty and matches no allowed role, so the archive is refused. Admin
        // and manager may write cemeteries but are not in this list, so they cannot archive.
        var role = (serverRole ?? "").Trim().ToUpperInvariant();
        return role is "OWNER" or "AGENT" or "EMPLOYEE";
    }

    /// <summary>Project 136 — write-capable catalog membership roles for cemetery
    /// create/update: owner, admin, manager, agent and employee, provided the
    /// service itself permits writes.</summary>
    public static bool CanWriteCemetery(string? role, bool serviceCanWrite)
    {
        // The service switch is checked first, so no role can write while the service forbids
        // writes.
        if (!serviceCanWrite) return false;
        var normalized = (role ?? "").Trim().ToUpperInvariant();
        return normalized is "OWNER" or "ADMIN" or "MANAGER" or "AGENT" or "EMPLOYEE";
    }

    /// <summary>Project 136 — role-specific delete copy: agent/employee archive;
    /// any other or missing role keeps the original contract copy.</summary>
    public static string CemeteryArchiveMessage(string name, string? role)
    {
        var normalized = (role ?? "").Trim().ToUpperInvariant();
        // Agents and employees get the text without the platform-operator sentence. Every other
        // role, including a missing one, falls through to the full warning.
        if (normalized is "AGENT" or "EMPLOYEE")
            return $"Кладбище «{name.Trim()}» будет перенесено в архив общего справочника для всех организаций. Уже оформленные заказы не изменятся.";
        return CemeteryArchiveMessage(name);
    }

    /// <summary>Project 136 — only cemeteries carry an archive contract, and only
    /// the allowed archive roles reach it.</summary>
    public static bool CanArchive(string? family, string serverRole) =>
        family == "cemeteries" && CanArchiveCemetery(serverRole);

    /// <summary>
    /// Orders linked to an open client or deceased profile, newest first, with ties broken by id
    /// for a stable order. If no name or id is given at all, the result is empty rather than every
    /// order.
    /// </summary>
    public static IReadOnlyList<CoreDirectoryLinkedOrder> LinkedOrders(
        IEnumerable<OrderReadItem> orders,
        string? clientName = null,
        string? deceasedName = null,
        string? clientId = null,
        string? deceasedId = null)
    {
        var client = CoreOrdersList.Normalize(clientName);
        var deceased = CoreOrdersList.Normalize(deceasedName);
        var cid = string.IsNullOrWhiteSpace(clientId) ? null : clientId.Trim();
        var did = string.IsNullOrWhiteSpace(deceasedId) ? null : deceasedId.Trim();
        // Without this guard, an all-blank identity could still match orders by name where both
        // names normalise to empty.
        if (client.Length == 0 && deceased.Length == 0 && cid == null && did == null)
            return Array.Empty<CoreDirectoryLinkedOrder>();
        return orders
            .Where(o => !OrderDetailsProjection.IsDeleted(o.Status))
            .Where(o =>
                ((cid != null || client.Length > 0) && MatchesIdentity(o.ClientId, o.ClientName, cid, client)) ||
                ((did != null || deceased.Length > 0) && MatchesIdentity(o.DeceasedId, o.DeceasedName, did, deceased)))
            .OrderByDescending(o => o.CreatedAt)
            .ThenBy(o => o.Id)
            .Select(o =>
            {
                var (statusColor, statusBackground) = CoreOrdersList.StatusColors(o.Status);
                return new CoreDirectoryLinkedOrder(
                    o.Id,
                    CoreOrdersList.Title(o.DisplayCreatedAt, o.DeceasedName, o.ClientName),
                    string.IsNullOrWhiteSpace(o.Number) ? null : o.Number.Trim(),
                    CoreOrdersList.StatusTitle(o.Status),
                    statusColor,
                    statusBackground,
                    CoreOrdersList.BurialLine(o.BurialAt));
            })
            .ToArray();
    }

    /// <summary>Project 131 — an order belongs to the open profile when it
    /// recorded the same id, falling back to name identity only for orders
    /// that carry no recorded id.</summary>
    internal static bool MatchesIdentity(
        string? orderId, string? orderName, string? id, string name)
    {
        // An order with a recorded id is matched by id only, and name equality is ignored. For
        // example, a profile with id "c1" never claims an order stored with "c2" under the same
        // name.
        if (string.IsNullOrWhiteSpace(orderId))
            return name.Length > 0 && CoreOrdersList.Normalize(orderName) == name;
        return id != null && orderId.Trim() == id;
    }

    /// <summary>The deceased's cemetery: the trimmed cemetery of the newest
    /// non-deleted order with a cemetery that matches the deceased by id when
    /// the order carries one, by name otherwise. Null when there is none.</summary>
    public static string? DeceasedCemetery(
        IEnumerable<OrderReadItem> orders, string deceasedName, string? deceasedId)
    {
        var name = CoreOrdersList.Normalize(deceasedName);
        var id = string.IsNullOrWhiteSpace(deceasedId) ? null : deceasedId.Trim();
        // Deleted orders and orders without a cemetery are skipped before matching, so an older
        // order that does name a cemetery can still win.
        return orders
            .Where(o => !OrderDetailsProjection.IsDeleted(o.Status)
                && !string.IsNullOrWhiteSpace(o.Cemetery))
            .Where(o => !string.IsNullOrWhiteSpace(o.DeceasedId)
                ? id != null && o.DeceasedId!.Trim() == id
                : name.Length > 0
                    && CoreOrdersList.Normalize(o.DeceasedName) == name)
            .OrderByDescending(o => o.CreatedAt)
            .ThenByDescending(o => o.Id)
            .Select(o => o.Cemetery!.Trim())
            .FirstOrDefault();
    }

    /// <summary>Project 136 — the edit gesture is available for cemeteries, or
    /// for every family in a debug build.</summary>
    public static bool EditorAvailable(string? family, bool debugBuild) =>
        debugBuild || family == "cemeteries";
}
