/*
 * Immutable report records: a summary pairs current and previous period slices, each holding
 * counts, optional cent totals, top items and per-person tallies for crew and staff.
 */
namespace FuneralCRM.Application.CoreApi;

/// <summary>
/// Money is held as whole cents in long; both bucket lists are null when not passed.
/// </summary>
public sealed record CoreReportSlice(int OrdersCount, int Leads, int CompletedOrders, long? ReceivedCents, int? PaidOrders, long? QuotedCents, long? CompletedValueCents, long? CostCents, long? MarginCents, int? MissingCosts, IReadOnlyList<CoreReportTop> Top, IReadOnlyList<CoreReportPerson> Crew, IReadOnlyList<CoreReportPerson> Staff, IReadOnlyList<int>? BucketOrders = null, IReadOnlyList<int>? BucketRequests = null);
public sealed record CoreReportTop(string Id, string Name, decimal Qty, long? QuotedCents, long? MarginCents);
public sealed record CoreReportPerson(string Id, string Name, int Count, long? ValueCents);
public sealed record CoreReportSummary(bool Financials, CoreReportSlice Current, CoreReportSlice Previous);
