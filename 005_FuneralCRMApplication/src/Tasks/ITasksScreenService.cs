/*
 * Immutable records carry a tasks screen's data: rows with scope, staff, source and sync time, or
 * a single row's details.
 */
using FuneralCRM.Domain.Staff;
using FuneralCRM.Domain.Tasks;

namespace FuneralCRM.Application.Tasks;

public sealed record TasksView(
    IReadOnlyList<TaskRow> Rows,
    IReadOnlyList<TaskRecord> Scope,
    IReadOnlyList<StaffMember> Staff,
    TasksDataSource Source,
    DateTimeOffset SynchronizedAtUtc,
    string? ErrorMessage);

/// <summary>
/// Row is nullable, so a view can hold only staff and an error.
/// </summary>
public sealed record TaskDetailsView(
    TaskRow? Row,
    IReadOnlyList<StaffMember> Staff,
    string? ErrorMessage);
