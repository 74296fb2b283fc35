/*
 * Immutable records carry Core data. Each order and auto-add rule wraps a CoreRecord, and each
 * snapshot bundles its lists with a FetchedAt timestamp.
 */
namespace FuneralCRM.Application.CoreApi;
// DTOs for Core Storefront: auto-add rules, orders and catalog snapshots.

using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Text.Json;

// ── DTOs ───────────────────────────────────────────────────────────────────

// Rule: parentId → childId with a quantity
public sealed record CoreAutoAdd(
    CoreRecord Record,
    long ParentId,
    long ChildId,
    decimal Quantity);

/// <summary>
/// Money amounts are whole cents stored as long, and each amount may be null independently of the
/// others.
/// </summary>
public sealed record CoreOrder(
    CoreRecord Record,
    long? ClientId,
    long? TotalCents,
    long? PaidCents);

/// <summary>
/// The phone and financial visibility flags apply to the whole snapshot, not to individual orders.
/// </summary>
public sealed record CoreOrdersSnapshot(
    IReadOnlyList<CoreOrder> Orders,
    bool CanSeePhone,
    bool CanSeeFinancials,
    DateTimeOffset FetchedAt);

/// <summary>
/// BrowseVisibleIds is optional and defaults to null, so callers can omit it.
/// </summary>
public sealed record CoreCatalogSnapshot(
    IReadOnlyList<CoreCategory> Categories,
    IReadOnlyList<CoreRecord> Subcategories,
    IReadOnlyList<CoreCatalogProduct> Products,
    IReadOnlyList<CoreAutoAdd> AutoAdd,
    DateTimeOffset FetchedAt,
    IReadOnlyList<string>? BrowseVisibleIds = null);
