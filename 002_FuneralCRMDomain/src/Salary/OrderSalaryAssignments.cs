using System;
using System.Collections.Generic;
using System.Linq;
using FuneralCRM.Domain.Security;

namespace FuneralCRM.Domain.Salary;

/// <summary>
/// One employee assignment inside a CRM order alongside all service types selected for that assignment.
/// </summary>
public sealed record OrderAssignment(
    long Id,
    long OrderId,
    string StaffId,
    string StaffName,
    string ServiceTypes,
    string AssignedBy,
    DateTimeOffset AssignedAt,
    DateTimeOffset? ScheduledStartAt,
    DateTimeOffset? ScheduledEndAt,
    bool IsLead,
    string Status,
    DateTimeOffset? ConfirmedAt,
    DateTimeOffset? CompletedAt,
    long CalculatedAmount,
    string Notes,
    DateTimeOffset UpdatedAt);

/// <summary>Salary product amounts per service type used to calculate assignment pay.</summary>
public sealed record ProductSalaryTotals(
    long Driver = 0,
    long Brigade = 0,
    long Sanitary = 0,
    long Worker = 0,
    long ExcludedAmount = 0)
{
    /// <summary>Returns the product amount for a service type.</summary>
    public long ForType(string type)
        => type.Trim().ToUpperInvariant() switch
        {
            AssignmentRules.Driver => Driver,
            AssignmentRules.Brigade => Brigade,
            AssignmentRules.Sanitary => Sanitary,
            AssignmentRules.Worker => Worker,
            _ => 0
        };
}

/// <summary>Pure assignment rules shared by storage, API, and UI helpers.</summary>
public static class AssignmentRules
{
    /// <summary>Allowed service types in checkbox order.</summary>
    public static readonly IReadOnlyList<string> WorkTypes =
        [Brigade, Driver, Sanitary, Agent, Worker];

    public const string Brigade = "BRIGADE";
    public const string Driver = "DRIVER";
    public const string Sanitary = "SANITARY";
    public const string Worker = "WORKER";
    public const string Pending = "PENDING";
    public const string Confirmed = "CONFIRMED";
    public const string Rejected = "REJECTED";
    public const string Completed = "COMPLETED";
    /// <summary>
    /// Added to an assignment id to form its salary record id, e.g. assignment 42 becomes
    /// 1_000_000_042. Ids at or above this offset would collide with records derived from smaller
    /// ids.
    /// </summary>
    public const long SalaryRecordOffset = 1_000_000_000;

    /// <summary>Agent service type, paid by the percentage formula.</summary>
    public const string Agent = "AGENT";

    /// <summary>Fallback overlap window used when either assignment lacks explicit times.</summary>
    public static readonly TimeSpan DefaultWindow = TimeSpan.FromHours(2);

    /// <summary>Returns true for roles that may manage order assignments.</summary>
    public static bool CanAssign(UserRole role)
        => role is UserRole.Admin or UserRole.Manager;

    /// <summary>Russian label for a service type.</summary>
    public static string TypeLabel(string type)
        => type.Trim().ToUpperInvariant() switch
        {
            Brigade => "Бригада",
            Driver => "Водитель",
            Sanitary => "Санитар",
            Agent => "Агент",
            Worker => "Рабочий",
            _ => type.Trim()
        };

    /// <summary>Russian labels joined with plus signs, e.g. водитель + санитар.</summary>
    public static string ServiceTypesLabel(string serviceTypes)
        => string.Join(" + ", Split(serviceTypes).Select(TypeLabel));

    /// <summary>Splits, trims, upper-cases, and de-duplicates service types.</summary>
    public static IReadOnlyList<string> Split(string? serviceTypes)
        => [.. (serviceTypes ?? string.Empty)
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Select(type => type.ToUpperInvariant())
            .Distinct(StringComparer.Ordinal)];

    /// <summary>Serializes selected service types exactly once in checkbox order.</summary>
    public static string Join(IEnumerable<string> serviceTypes)
        => string.Join(',', serviceTypes.Select(type => type.Trim().ToUpperInvariant()).Distinct(StringComparer.Ordinal));

    /// <summary>
    /// Calculates one selected assignment: each distinct selected type adds its positive
    /// order product amount; an Agent type without one uses the Agent percentage formula.
    /// </summary>
    public static long Calculate(
        IEnumerable<string> serviceTypes,
        ProductSalaryTotals totals,
        long orderAmountForPercent,
        Func<string, long, long> agentCalculator)
    {
        // A null argument throws before any amount is summed. An empty service type list returns
        // 0.
        ArgumentNullException.ThrowIfNull(serviceTypes);
        ArgumentNullException.ThrowIfNull(totals);
        ArgumentNullException.ThrowIfNull(agentCalculator);

        // The sum is unchecked long arithmetic, so the result is only as bounded as the product
        // amounts and the agent calculator.
        long total = 0;
        // Types are trimmed, upper-cased and de-duplicated first, so "driver" and " DRIVER"
        // together add the Driver amount once.
        foreach (string type in serviceTypes.Select(value => value.Trim().ToUpperInvariant()).Distinct(StringComparer.Ordinal))
        {
            // ForType returns 0 for Agent and for unknown types, so those never add a product
            // amount.
            long product = totals.ForType(type);
            // A positive product amount always wins, even for Agent. The percentage formula runs
            // only for Agent when its product amount is zero or negative. Other types with no
            // positive amount add nothing.
            if (product > 0)
                total += product;
            else if (type == Agent)
                total += agentCalculator(type, orderAmountForPercent);
        }

        return total;
    }

    /// <summary>Stable existing-salary-record id for an assignment.</summary>
    public static long SalaryRecordId(long assignmentId)
        => assignmentId + SalaryRecordOffset;

    /// <summary>Half-open interval overlap check.</summary>
    public static bool Overlaps(DateTimeOffset startA, DateTimeOffset endA, DateTimeOffset startB, DateTimeOffset endB)
        => startA < endB && startB < endA;

    /// <summary>Effective time window for an assignment.</summary>
    public static (DateTimeOffset Start, DateTimeOffset End) Window(OrderAssignment assignment)
    {
        // A null assignment throws here, including when it is reached from FirstConflict.
        ArgumentNullException.ThrowIfNull(assignment);
        // With no scheduled start, the window begins at AssignedAt. With no scheduled end, it runs
        // DefaultWindow past the start, e.g. a 10:00 start with no end gives 10:00–12:00.
        DateTimeOffset start = assignment.ScheduledStartAt ?? assignment.AssignedAt;
        return (start, assignment.ScheduledEndAt ?? start + DefaultWindow);
    }

    /// <summary>
    /// Returns the first overlapping active assignment for the same physical staff member.
    /// </summary>
    public static OrderAssignment? FirstConflict(
        IEnumerable<OrderAssignment> assignments,
        string staffId,
        DateTimeOffset start,
        DateTimeOffset end,
        long? ignoreAssignmentId = null)
    {
        // Only Rejected and Completed assignments are skipped, so Pending, Confirmed and any other
        // status still block the same staff member.
        ArgumentNullException.ThrowIfNull(assignments);
        return assignments
            .Where(assignment => assignment.StaffId == staffId)
            .Where(assignment => assignment.Id != ignoreAssignmentId)
            .Where(assignment => assignment.Status is not Rejected and not Completed)
            .FirstOrDefault(assignment =>
            {
                (DateTimeOffset assignmentStart, DateTimeOffset assignmentEnd) = Window(assignment);
                // Overlaps is half-open, so a booking ending at 12:00 does not conflict with one
                // starting at 12:00.
                return Overlaps(start, end, assignmentStart, assignmentEnd);
            });
    }

    /// <summary>Returns a user-facing validation error for an invalid assignment, or null.</summary>
    public static string? Validate(string staffId, IReadOnlyList<string> serviceTypes)
        => string.IsNullOrWhiteSpace(staffId)
            ? "Выберите сотрудника."
            : serviceTypes.Count == 0
                ? "Выберите хотя бы одну работу."
                : null;

    /// <summary>Assignments of one order, leaders first, then assignment creation order.</summary>
    public static IReadOnlyList<OrderAssignment> OfOrder(IEnumerable<OrderAssignment> assignments, long orderId)
    {
        // The order filter runs before sorting. Leads come first because true sorts above false in
        // descending order, and ties are broken by AssignedAt ascending.
        ArgumentNullException.ThrowIfNull(assignments);
        return [.. assignments
            .Where(assignment => assignment.OrderId == orderId)
            .OrderByDescending(assignment => assignment.IsLead)
            .ThenBy(assignment => assignment.AssignedAt)];
    }
}
