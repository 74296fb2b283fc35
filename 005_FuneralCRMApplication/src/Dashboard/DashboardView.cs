/*
 * Immutable result for a dashboard load: metrics, the date range, cache origin, optional error.
 */
using FuneralCRM.Domain.Dashboard;

namespace FuneralCRM.Application.Dashboard;

public sealed record DashboardView(
    DashboardMetrics Metrics,
    DateTimeOffset From,
    DateTimeOffset To,
    bool FromCache,
    string? ErrorMessage = null);
