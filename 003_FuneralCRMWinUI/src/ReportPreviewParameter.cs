/*
 * Immutable bundle of a session, dashboard metrics, a From–To range and a leads note, set once by
 * the constructor and read through get-only properties.
 */
using System;
using FuneralCRM.Application.Authentication;
using FuneralCRM.Domain.Dashboard;

namespace FuneralCRM.WinUI;

public sealed class ReportPreviewParameter
{
    /// <summary>
    /// Arguments are stored as given, with no null or ordering check, so From may be later than To.
    /// </summary>
    public ReportPreviewParameter(
        AuthSession session,
        DashboardMetrics metrics,
        DateTimeOffset from,
        DateTimeOffset to,
        string leadsNote)
    {
        Session = session;
        Metrics = metrics;
        From = from;
        To = to;
        LeadsNote = leadsNote;
    }

    public AuthSession Session { get; }

    public DashboardMetrics Metrics { get; }

    public DateTimeOffset From { get; }

    public DateTimeOffset To { get; }

    public string LeadsNote { get; }
}
