using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using FuneralCRM.Domain;

namespace FuneralCRM.Application.CoreApi;

/// <summary>
/// One worker's work on one order, as returned by the server. An order may carry
/// several (<see cref="CoreOrderAssignment.IsLead"/> marks the lead).
/// </summary>
public sealed record CoreOrderAssignment(
    string Id,
    string OrderId,
    string StaffId,
    IReadOnlyList<string> ServiceTypes,
    string Status,
    bool IsLead,
    string? Notes,
    long? AmountCents,
    long Version,
    DateTimeOffset? AssignedAt = null,
    DateTimeOffset? ScheduledStartAt = null,
    DateTimeOffset? ScheduledEndAt = null,
    DateTimeOffset? ConfirmedAt = null,
    DateTimeOffset? CompletedAt = null)
{
    /// <summary>
    /// Built fresh on each access, so it always reflects the record's current fields.
    /// </summary>
    public CoreAssignmentDates Dates => new(ServiceTypes, AssignedAt, ScheduledStartAt, ScheduledEndAt, ConfirmedAt, CompletedAt);
}

/// <summary>Assignment rules: the service-type catalog, per-row transitions and payloads.</summary>
public static class CoreOrderAssignments
{
    /// <summary>The service-type catalog (the server enforces it).</summary>
    public static readonly IReadOnlyList<string> ServiceTypes = ["DRIVER", "BRIGADE", "SANITARY", "WORKER", "AGENT"];

    // Wire action words (.../assignments/{id}/{action}).
    public const string Confirm = "confirm";
    public const string Reject = "reject";
    public const string Complete = "complete";

    // ---------- decode ----------

    /// <summary>One contract row → value. The contract requires id/orderId/staffId/status;
    /// <c>calculatedAmount</c> arrives in decimal rubles and is rounded to
    /// <see cref="CoreOrderAssignment.AmountCents"/>; unknown extra fields are ignored.</summary>
    public static CoreOrderAssignment Decode(JsonElement j)
    {
        if (j.ValueKind != JsonValueKind.Object) throw new CoreApiException("invalid_assignment");
        // Non-string items in serviceTypes are dropped silently; a missing or non-array field
        // gives an empty list, not an error.
        string[] types = j.TryGetProperty("serviceTypes", out var st) && st.ValueKind == JsonValueKind.Array
            ? st.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()!).ToArray()
            : Array.Empty<string>();
        long? amount = null;
        if (j.TryGetProperty("calculatedAmount", out var ca) && ca.ValueKind == JsonValueKind.Number && ca.TryGetDecimal(out var r))
            amount = (long)Math.Round(r * 100m, MidpointRounding.AwayFromZero);
        long version = j.TryGetProperty("version", out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var vn)
            ? vn : 1;
        // Only a JSON true counts; a string "true", 1 or null all read as not lead.
        var isLead = j.TryGetProperty("isLead", out var lead) && lead.ValueKind == JsonValueKind.True;
        return new CoreOrderAssignment(
            Str("id"), Str("orderId"), Str("staffId"), types,
            Str("status"), isLead, OptStr("notes"), amount, version,
            Date("assignedAt"), Date("scheduledStartAt"), Date("scheduledEndAt"),
            Date("confirmedAt"), Date("completedAt"));

        string Str(string key)
        {
            // Required keys must be non-blank strings; a number id or an all-whitespace value
            // rejects the whole row.
            if (!j.TryGetProperty(key, out var e) || e.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(e.GetString()))
                throw new CoreApiException("invalid_assignment");
            return e.GetString()!;
        }
        string? OptStr(string key) => j.TryGetProperty(key, out var e)
            && e.ValueKind == JsonValueKind.String
            && !string.IsNullOrWhiteSpace(e.GetString()) ? e.GetString()! : null;
        DateTimeOffset? Date(string key) =>
            OptStr(key) is { } s && DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d) ? d : null;
    }

    /// <summary>Only the rows of one order (cross-order noise dropped).</summary>
    public static IReadOnlyList<CoreOrderAssignment> ForOrder(IEnumerable<JsonElement> rows, string orderId) =>
        rows.Select(Decode).Where(a => a.OrderId == orderId).ToArray();

    // ---------- display ----------

    /// <summary>The row title: worker name + lead marker.</summary>
    public static string Title(CoreOrderAssignment a, string? staffName) =>
        (string.IsNullOrWhiteSpace(staffName) ? "Сотрудник" : staffName.Trim()) + (a.IsLead ? " · ответственный" : "");

    /// <summary>The wire status → its display title (the authoritative label map; an unknown
    /// code has no fabricated label).</summary>
    public static string StatusTitle(string code) => (code ?? "").Trim().ToUpperInvariant() switch
    {
        "PENDING" => "Ожидает подтверждения",
        "CONFIRMED" => "Подтверждено",
        "REJECTED" => "Отклонено",
        "COMPLETED" => "Выполнено",
        _ => "Неизвестный статус",
    };

    /// <summary>The service type's Russian reading (unknown code →a neutral fallback).</summary>
    public static string ServiceTypeTitle(string code) => code.ToUpperInvariant() switch
    {
        "DRIVER" => "Водитель",
        "BRIGADE" => "Бригада",
        "SANITARY" => "Санитар",
        "WORKER" => "Рабочий",
        "AGENT" => "Агент",
        _ => "Работа",
    };

    /// <summary>Money on a row: the dispatcher (finance view) sees all; the worker — their own.</summary>
    public static bool ShowsAmount(CoreOrderAssignment a, IEnumerable<string> permissions, string? userId) =>
        a.AmountCents != null && (CoreOrderCard.ShowsFinance(permissions) || a.StaffId == userId);

    /// <summary>Status (+ amount when visible).</summary>
    public static string StatusLine(CoreOrderAssignment a, IEnumerable<string> permissions, string? userId) =>
        StatusTitle(a.Status) + (ShowsAmount(a, permissions, userId) ? " · " + Money.Format(a.AmountCents!.Value) : "");

    // ---------- transitions ----------
    // canAssignWorkers gates the management mutations; confirm/reject/complete are ADDITIONALLY
    // reachable by the assigned worker for their own row.

    static string Norm(string? s) => (s ?? "").Trim().ToUpperInvariant();

    static bool Writable(CoreOrganization? org) => org != null && org.Service.CanWrite;

    /// <summary>Management assign allowed on an order for this dispatcher.</summary>
    public static bool CanAssign(CoreOrganization? org, string? orderStatus) =>
        Writable(org) && org!.Perms.Contains("canAssignWorkers") && Norm(orderStatus) != "DONE";

    /// <summary>Management remove — only a live assignment (pending or confirmed).</summary>
    public static bool CanRemove(CoreOrganization? org, string? orderStatus, CoreOrderAssignment a) =>
        CanAssign(org, orderStatus) && Norm(a.Status) is "PENDING" or "CONFIRMED";

    /// <summary>"My assignment" management: canAssignWorkers OR the assigned worker's own row;
    /// the status must be an actionable one for the action.</summary>
    public static bool CanAct(CoreOrganization? org, string? userId, CoreOrderAssignment a, string action)
    {
        if (!Writable(org)) return false;
        // Any holder of canAssignWorkers passes here for any row; only rows outside that
        // permission need the ownership match.
        if (!org!.Perms.Contains("canAssignWorkers")
            && !(userId != null && string.Equals(a.StaffId, userId, StringComparison.OrdinalIgnoreCase))) return false;
        return action switch
        {
            Confirm => Norm(a.Status) == "PENDING",
            Reject => Norm(a.Status) is "PENDING" or "CONFIRMED",
            Complete => Norm(a.Status) == "CONFIRMED",
            _ => false,
        };
    }

    /// <summary>Actions the worker may offer on their OWN assignment.</summary>
    public static IReadOnlyList<(string Title, string Action)> OwnActions(CoreOrganization? org, string? userId, CoreOrderAssignment a)
    {
        if (userId == null || !string.Equals(a.StaffId, userId, StringComparison.OrdinalIgnoreCase))
            return Array.Empty<(string, string)>();
        var list = new List<(string, string)>();
        if (CanAct(org, userId, a, Confirm)) list.Add(("Подтвердить", Confirm));
        if (CanAct(org, userId, a, Complete)) list.Add(("Выполнено", Complete));
        // CanAct has already proved org non-null via Writable, so the null-forgiving access cannot
        // fail here.
        if (CanAct(org, userId, a, Reject) && !org!.Perms.Contains("canAssignWorkers"))
            list.Add(("Отказаться", Reject)); // a dispatcher's own row is not offered the worker's refusal
        return list;
    }

    // ---------- payloads ----------

    /// <summary>Assign-create payload: version 0, a SET of service types (1…5), isLead,
    /// optional notes (≤ 4000). Throws CoreApiException("invalid_*").</summary>
    public static JsonObject CreateBody(
        string commandId,
        string orderId,
        string staffId,
        IEnumerable<string> serviceTypes,
        bool isLead,
        string? notes)
    {
        CoreOrderIntent.Id(orderId);
        if (!Guid.TryParseExact(staffId, "D", out _))
            throw new CoreApiException("invalid_staff", 400);
        var types = serviceTypes.ToArray();
        // Throws when there are zero or more than five types, a duplicate, or any code outside
        // ServiceTypes. Duplicates are compared ordinally, so "driver" and "DRIVER" both pass the
        // distinct check, but the lowercase one then fails the catalog check.
        if (types.Length is < 1 or > 5 || types.Distinct(StringComparer.Ordinal).Count() != types.Length
            || types.Any(t => !ServiceTypes.Contains(t)))
            throw new CoreApiException("invalid_service_types", 400);
        // Whitespace-only notes are omitted from the body. The 4000 limit applies to the trimmed
        // text.
        var clean = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();
        if (clean != null && clean.Length > 4000) throw new CoreApiException("invalid_notes", 400);
        var sortedTypes = new JsonArray();
        // Types are sent in ordinal order, so the same set always serialises to the same array
        // whatever order the caller passed, e.g. [WORKER, AGENT] → ["AGENT","WORKER"].
        foreach (var t in types.OrderBy(t => t, StringComparer.Ordinal)) sortedTypes.Add(t);
        var body = new JsonObject
        {
            ["commandId"] = commandId,
            ["version"] = 0,
            ["orderId"] = orderId,
            ["staffId"] = staffId.ToLowerInvariant(),
            ["serviceTypes"] = sortedTypes,
            ["isLead"] = isLead,
        };
        if (clean != null) body["notes"] = clean;
        return body;
    }

    /// <summary>Confirm/reject/complete payload {commandId, version}; version is 1-based (≥ 1).
    /// Throws CoreApiException("invalid_version").</summary>
    public static JsonObject ActionBody(string commandId, long version)
    {
        // Zero and negative versions are rejected; only the create payload sends 0.
        if (version < 1) throw new CoreApiException("invalid_version", 400);
        return new JsonObject { ["commandId"] = commandId, ["version"] = version };
    }

    /// <summary>The tenant-scoped URL. Throws CoreApiException("invalid_assignment"|"invalid_action").</summary>
    public static string ActionPath(string tenant, string assignmentId, string? action)
    {
        CoreOrderIntent.Id(assignmentId);
        // A null action yields the bare assignment path; any other word outside the three
        // constants throws.
        if (action is not null and not (Confirm or Reject or Complete))
            throw new CoreApiException("invalid_action", 400);
        // The tenant is interpolated unchecked; only the assignment id is validated.
        return $"/v1/tenants/{tenant}/assignments/{assignmentId}" + (action == null ? "" : "/" + action);
    }
}
