/*
 * Declares immutable records holding order data: staff assignments, one order bundled with its
 * related lists, a payment marked pending or not, and finance totals with a payment status.
 */
using System;
using System.Collections.Generic;

namespace FuneralCRM.Domain.Orders;

/// <summary>
/// The scheduling, confirmation, completion and note fields default to null, so callers may leave
/// them out.
/// </summary>
public sealed record OrderAssignmentRecord(
    long Id,
    long OrderId,
    string StaffId,
    string StaffName,
    string ServiceType,
    DateTimeOffset AssignedAt,
    bool IsLead,
    string Status,
    long CalculatedAmount,
    DateTimeOffset? ScheduledStartAt = null,
    DateTimeOffset? ScheduledEndAt = null,
    DateTimeOffset? ConfirmedAt = null,
    DateTimeOffset? CompletedAt = null,
    string? Notes = null);

/// <summary>
/// The two bool flags are only carried here; this record applies neither to the lists it holds.
/// </summary>
public sealed record OrderDetailsSnapshot(
    OrderRecord Order,
    IReadOnlyList<OrderItemRecord> Items,
    IReadOnlyList<OrderPaymentRecord> Payments,
    IReadOnlyList<OrderContactRecord> Contacts,
    IReadOnlyList<OrderAssignmentRecord> Assignments,
    bool CanSeePhone,
    bool CanSeeFinancials,
    DateTimeOffset SynchronizedAtUtc);

public sealed record OrderPaymentRow(
    OrderPaymentRecord Payment,
    bool Pending);

/// <summary>
/// These amounts are plain longs with no checks, so negative or mutually inconsistent values are
/// accepted.
/// </summary>
public sealed record OrderFinance(
    long Total,
    long Paid,
    long Cost,
    long Margin,
    long Remaining,
    OrderPaymentStatus Status);
