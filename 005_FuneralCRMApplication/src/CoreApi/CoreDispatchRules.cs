/*
 * Decides which dispatch actions a caller's role and assignment allow on a request, and turns a
 * chosen action into its URL path, JSON body and Russian user-facing texts. Actions and CanConvert
 * read the role and write access from the organization and the assignee from the request. Body and
 * ActionPath check their input and throw CoreApiException with status 400 before any request is
 * built. ActionFailure turns a failed mutation into an outcome and a message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace FuneralCRM.Application.CoreApi;

public sealed record CoreHomeTask(string Id, string Title, string Type, string Status, DateTimeOffset? DueAt, string Assignee, string? OrderId = null, string? OrderLabel = null);
public static class CoreDispatchRules
{
    /// <summary>
    /// Managing roles may act on requests at all; Privileged is the subset that may also act on
    /// requests assigned to someone else. Roles are compared after trimming and upper-casing.
    /// </summary>
    private static readonly HashSet<string> Managing = new() { "OWNER", "ADMIN", "MANAGER", "AGENT", "EMPLOYEE" };
    private static readonly HashSet<string> Privileged = new() { "OWNER", "ADMIN", "MANAGER" };
    public static (CoreMutationOutcome Outcome, string Message) ActionFailure(Exception error)
    {
        (CoreMutationOutcome Outcome, string Message) f = CoreMutationFailure.Classify(error, c => c switch
        {
            "forbidden" or "permission_denied" => "Недостаточно прав для этого действия.",
            "service_read_only" or "tenant_read_only" => "Доступен только просмотр. Запись сейчас закрыта.",
            _ => "Не удалось выполнить действие. Попробуйте ещё раз.",
        });
        // Only Rejected keeps the classified message. Conflict gets a fixed refreshed-list text,
        // and every other outcome is reported as a lost connection whose text tells the user a
        // retry will not duplicate the command.
        return f.Outcome switch
        {
            CoreMutationOutcome.Rejected => (CoreMutationOutcome.Rejected, f.Message),
            CoreMutationOutcome.Conflict => (CoreMutationOutcome.Conflict, "Заявку уже изменили. Список обновлён."),
            _ => (CoreMutationOutcome.Unknown, "Нет связи с сервером. Повторите — команда не задвоится."),
        };
    }

    /// <summary>
    /// Gives the last URL segment used by ActionPath. An undefined enum value throws here, whereas
    /// Label returns an empty string for it.
    /// </summary>
    public static string Path(CoreDispatchAction a) => a switch
    {
        CoreDispatchAction.Accept => "accept",
        CoreDispatchAction.Start => "start",
        CoreDispatchAction.Decline => "decline",
        CoreDispatchAction.Assign => "assign",
        CoreDispatchAction.Cancel => "cancel",
        CoreDispatchAction.Complete => "complete",
        _ => throw new ArgumentOutOfRangeException(nameof(a))
    };

    public static string Label(CoreDispatchAction a) => a switch
    {
        CoreDispatchAction.Accept => "Принять",
        CoreDispatchAction.Start => "Начать работу",
        CoreDispatchAction.Decline => "Отклонить",
        CoreDispatchAction.Assign => "Передать",
        CoreDispatchAction.Cancel => "Отменить заявку",
        CoreDispatchAction.Complete => "Завершить",
        _ => ""
    };

    /// <summary>
    /// Non-privileged callers pass unconditionally, and privileged ones need canAssignWorkers. For
    /// example, a MANAGER without it gets false, and an EMPLOYEE gets true.
    /// </summary>
    public static bool AssignAllowed(bool privileged, IReadOnlyCollection<string> perms) =>
        !privileged || perms.Contains("canAssignWorkers");

    public static IReadOnlyList<CoreDispatchAction> Actions(CoreDispatchRef r, CoreOrganization? org, string? userId)
    {
        // A null organization gives an empty role, so the guard below returns an empty list.
        string role = (org?.Role ?? "").Trim().ToUpperInvariant();
        if (org is null || !org.Service.CanWrite || !Managing.Contains(role)
            || r.Status is not ("NEW" or "IN_PROGRESS")) return Array.Empty<CoreDispatchAction>();
        bool privileged = Privileged.Contains(role);
        bool mine = userId is not null && string.Equals(r.AssignedToId, userId, StringComparison.OrdinalIgnoreCase);
        bool unassigned = r.AssignedToId is null;
        var a = new List<CoreDispatchAction>();
        // Worked case: an EMPLOYEE on a NEW, PENDING request assigned to themselves gets Accept,
        // Decline, Assign and Cancel, but not Start.
        if (r.Status == "NEW" && r.AssignmentStatus != "ACCEPTED" && (unassigned || mine || privileged)) a.Add(CoreDispatchAction.Accept);
        if (r.Status == "NEW" && r.AssignmentStatus == "ACCEPTED" && (mine || privileged)) a.Add(CoreDispatchAction.Start);
        if (r.Status == "NEW" && r.AssignmentStatus == "PENDING" && (mine || privileged)) a.Add(CoreDispatchAction.Decline);
        // Assign and Cancel are offered for both NEW and IN_PROGRESS requests, subject to the same
        // ownership check.
        if (privileged || unassigned || mine)
        {
            if (AssignAllowed(privileged, org.Perms)) a.Add(CoreDispatchAction.Assign);
            a.Add(CoreDispatchAction.Cancel);
        }
        // MANAGER is privileged for the other actions but is not offered Complete.
        if (r.Status == "IN_PROGRESS" && role is "OWNER" or "ADMIN") a.Add(CoreDispatchAction.Complete);
        return a;
    }

    // Any manager role, in-progress, not yet converted, and not someone
    // else's request unless the caller is privileged.
    public static bool CanConvert(CoreDispatchRef r, CoreOrganization? org, string? userId)
    {
        string role = (org?.Role ?? "").Trim().ToUpperInvariant();
        return org is not null
            && org.Service.CanWrite
            && r.Status == "IN_PROGRESS"
            && r.OrderId is null
            && Managing.Contains(role)
            && (Privileged.Contains(role)
                || r.AssignedToId is null
                || userId is not null
                    && string.Equals(r.AssignedToId, userId, StringComparison.OrdinalIgnoreCase));
    }
    // A stage the server does not know yet reads as plain Russian text rather
    // than an internal token.
    public static string Stage(CoreDispatchRef r) => r.Status switch
    {
        "NEW" => r.AssignmentStatus switch
        {
            "PENDING" => "Ожидает принятия",
            "ACCEPTED" => "Принята",
            "DECLINED" => "Отклонена исполнителем",
            _ => "Новая"
        },
        "IN_PROGRESS" => r.OrderId is not null ? "Заказ оформлен" : "В работе",
        "DONE" => "Завершена",
        "CANCELLED" => "Отменена",
        _ => "Неизвестный этап"
    };
    /// <summary>
    /// A blank id reads as unassigned. An id missing from staff, or one whose member has a blank
    /// name, reads as a generic employee. The capital flag picks the sentence-start or mid-sentence
    /// form.
    /// </summary>
    public static string Responsible(string? assignedToId, IReadOnlyList<CoreStaffMember>? staff, bool capital = true)
    {
        if (string.IsNullOrWhiteSpace(assignedToId)) return capital ? "Не назначен" : "не назначен";
        string? name = staff?.FirstOrDefault(s => string.Equals(s.Id, assignedToId, StringComparison.OrdinalIgnoreCase))?.Name;
        return string.IsNullOrWhiteSpace(name) ? (capital ? "Сотрудник" : "сотрудник") : name.Trim();
    }
    public static JsonObject Body(string commandId, CoreDispatchRef r, CoreDispatchAction a,
        string? assignedToId = null, string? text = null)
    {
        // The 4000-character limit is checked before trimming, so surrounding whitespace counts
        // toward it.
        if (r.Version < 1) throw new CoreApiException("invalid_version", 400);
        if (text is not null && text.Length > 4000) throw new CoreApiException("invalid_comment", 400);
        string? clean = string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        // Every body carries commandId and version. Accept, Start and Complete send only these
        // two, and blank text becomes a JSON null.
        var b = new JsonObject { ["commandId"] = commandId, ["version"] = r.Version };
        switch (a)
        {
            case CoreDispatchAction.Assign:
                // The assignee must parse as a Guid and is sent lower-cased, whatever case the
                // caller passed.
                if (assignedToId is null || !Guid.TryParse(assignedToId, out _)) throw new CoreApiException("invalid_assignee", 400);
                b["assignedToId"] = assignedToId.ToLowerInvariant();
                b["comment"] = clean;
                break;
            case CoreDispatchAction.Decline:
                b["comment"] = clean;
                break;
            case CoreDispatchAction.Cancel:
                b["reason"] = clean;
                break;
        }
        return b;
    }

    public static string ActionPath(string tenant, string requestId, CoreDispatchAction a)
    {
        // Example: "req 1" is rejected because of the space. The tenant is inserted into the path
        // unchecked.
        if (requestId.Length is < 1 or > 128 || !requestId.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'))
            throw new CoreApiException("invalid_request", 400);
        return $"/v1/tenants/{tenant}/dispatch/requests/{requestId}/{Path(a)}";
    }
}
