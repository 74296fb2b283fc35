/*
 * Immutable records carry an order's lines, payments and a fetched details snapshot, with money
 * held as whole cents in long fields; the snapshot can also check that its order readback is at
 * least as new as a version the caller already acknowledged.
 */
using System;
using System.Collections.Generic;

namespace FuneralCRM.Application.CoreApi;

public sealed record CoreOrderLine(
    string Id,
    string ProductId,
    int ProductVersion,
    string Name,
    string CategoryId,
    string ItemType,
    string Unit,
    string Note,
    decimal Quantity,
    long UnitPriceCents,
    long LineTotalCents,
    long? UnitCostCents,
    long BaseUnitPriceCents,
    CoreSizeSelectionQuote SizeSelection);

public sealed record CoreOrderPayment(
    string Id,
    long AmountCents,
    string Type,
    string Note,
    DateTimeOffset CreatedAt,
    DateTimeOffset? VoidedAt,
    string VoidReason);

public sealed record CoreOrderPaymentSnapshot(
    int Version,
    long PaidAmountCents,
    IReadOnlyList<CoreOrderPayment> Payments);

public sealed record CoreOrderDetailsSnapshot(
    CoreRecord Order,
    IReadOnlyList<CoreOrderLine> Items,
    CoreOrderPaymentSnapshot Payments,
    DateTimeOffset FetchedAt,
    CoreOrderCheckoutReadback? Checkout = null,
    CoreDataScope? Scope = null,
    string? AuthorityStamp = null,
    long? SessionGeneration = null)
{
    public void RequireAcknowledgedVersion(string orderId, int version)
    {
        // A readback for another order, or one older than the acknowledged version, is rejected;
        // for example acknowledging version 5 and reading back version 4 throws, while 5 or 6
        // passes.
        if (Order.Id != orderId || Order.Version < version)
            throw new CoreApiException("order_readback_stale");
    }
}
