using System;

namespace FuneralCRM.Application.CoreApi;

/// <summary>A task as returned by core-api, the fullest task shape.</summary>
public sealed record CoreTaskDetail(
    string Id,
    int Version,
    string Title,
    string Type,
    string Status,
    string OrderId,
    string Notes,
    string Assignee,
    string AssigneeId,
    DateTimeOffset? DueAt,
    DateTimeOffset? StartedAt,
    DateTimeOffset? CompletedAt,
    DateTimeOffset? CreatedAt,
    bool ReminderEnabled = false,
    int? ReminderMinutes = null,
    string? OrderLabel = null)
{
    /// <summary>The list-item shape this detail collapses to (drops version/notes/assignee id/timestamps/reminder).</summary>
    public CoreHomeTask AsHomeTask() =>
        new(Id, Title, Type, Status, DueAt, Assignee, OrderId, OrderLabel);
}

/// <summary>A staff member returned by the core-api staff lookup.</summary>
public sealed record CoreStaffMember(string Id, string Name, string Role);

/// <summary>Request to create a task. No version.</summary>
public sealed record CoreTaskDraft(
    string Title,
    string Type,
    string Notes,
    DateTimeOffset? DueAt,
    string AssigneeId,
    string AssigneeName,
    string? OrderId = null,
    bool ReminderEnabled = false,
    int? ReminderMinutes = null);

/// <summary>
/// Request to perform an action on a task (assign / reassign / start / complete).
/// </summary>
public sealed record CoreTaskAction(string Title, string Target, bool Confirm);
