/*
 * Checks an editable order snapshot against the current session and holds it as an immutable
 * amendment base. Import checks the session, the scope and freshness of the fetched details, the
 * order status and its lines, builds the record, then runs Validate. Validate checks every
 * invariant, including the line price arithmetic and the payment totals. Project removes protected
 * phone fields and financial data according to two flags. Form turns the checkout fields into
 * display strings, showing instants as local dates in a given timezone.
 */
#pragma warning disable CA2007
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace FuneralCRM.Application.CoreApi;

/// <summary>
/// Amounts are in cents. Validate requires PaidAmountCents and Payments to be both present or both
/// absent.
/// </summary>
public sealed record CoreAmendmentBase(
    CoreDataScope Scope,
    string OrderId,
    int Version,
    string AuthorityStamp,
    long SessionGeneration,
    bool BusinessManaged,
    string Status,
    string? StockWriteOffAppliedAt,
    string? CompletedAt,
    long? AdditionalExpensesCents,
    long? PaidAmountCents,
    ImmutableDictionary<CoreCheckoutKey, CoreCheckoutValue> Fields,
    ImmutableArray<CoreOrderLine> Lines,
    ImmutableArray<CoreOrderPayment>? Payments = null,
    DateTimeOffset? OriginalCreatedAt = null)
{
    public static CoreAmendmentBase Import(CoreSnapshot session, CoreOrderDetailsSnapshot details)
    {
        // Session checks run first, so an expired or cancelled session fails before any order data
        // is read.
        RequireSession(session);
        // A session without a tenant cannot form a scope and is treated as a scope mismatch.
        var scope = new CoreDataScope(session.Credentials.User.Id, session.TenantId ?? throw new CoreApiException("scope_mismatch"));
        // The details must come from the same scope, cache stamp and session generation as the
        // live session, otherwise they count as stale.
        if (details.Scope != scope ||
            details.AuthorityStamp != session.CacheStamp ||
            details.SessionGeneration != session.Generation ||
            details.Checkout is null)
            throw new CoreApiException("scope_mismatch");
        var order = details.Order;
        CoreOrderIntent.Id(order.Id);
        var raw = order.Data;
        // Only a JSON true passes here; a missing property, false, or the string "true" all reject
        // the order.
        if (!raw.TryGetProperty("businessManaged", out var managed) ||
            managed.ValueKind != JsonValueKind.True)
            throw new CoreApiException("order_not_editable");
        var status = order.Text("status");
        if (status is not ("NEW" or "CONFIRMED" or "DONE"))
            throw new CoreApiException("order_not_editable");
        var stock = Timestamp("stockWriteOffAppliedAt");
        // Any status after NEW must already carry a stock write-off timestamp.
        if (status != "NEW" && stock is null)
            throw new CoreApiException("order_inventory_inconsistent");
        // A payments snapshot read at a different order version means the order changed between
        // the two reads.
        if (details.Payments is not null &&
            details.Payments.Version != order.Version)
            throw new CoreApiException("order_changed");
        // Between 1 and 200 lines are allowed, and line ids must be unique under ordinal
        // comparison.
        if (order.Version < 1 || details.Items.Count is < 1 or > 200 ||
            details.Items.Select(static x => x.Id).Distinct(StringComparer.Ordinal).Count() != details.Items.Count)
            throw new CoreApiException("invalid_order_lines");
        foreach (var line in details.Items)
        {
            CoreOrderIntent.Id(line.Id);
            CoreOrderIntent.Id(line.ProductId);
            // The quantity must already be in its normalized form; a value that Normalize would
            // change is rejected.
            if (line.ProductVersion < 1 ||
                CoreQuantity.Normalize(line.Quantity, allowZero: false) != line.Quantity ||
                line.UnitPriceCents is < 0 or > 100_000_000_000)
                throw new CoreApiException("invalid_order_lines");
        }
        var result = new CoreAmendmentBase(scope, order.Id, order.Version,
            session.CacheStamp, session.Generation, true, status, stock,
            Timestamp("completedAt"),
            order.Cents("additionalExpenses"), details.Payments?.PaidAmountCents,
            details.Checkout.Fields.Fields.ToImmutableDictionary(),
            details.Items.ToImmutableArray(),
            details.Payments?.Payments.ToImmutableArray(),
            CoreOrderNumber.CreatedAt(order));
        // Validate applies stricter checks than the loop above, such as base plus size price and
        // line totals, and these also run on imported data.
        result.Validate();
        return result;

        // A missing or JSON null key gives null. A non-string or invalid instant throws
        // invalid_order.
        string? Timestamp(string key)
        {
            if (!raw.TryGetProperty(key, out var value) || value.ValueKind == JsonValueKind.Null) return null;
            if (value.ValueKind != JsonValueKind.String || !CoreCheckoutSchema.ValidInstant(value.GetString()))
                throw new CoreApiException("invalid_order");
            return value.GetString();
        }
    }

    public static void RequireSession(CoreSnapshot session)
    {
        // Checks run in this order: cancellation, credential expiry, context, then service end.
        session.Lifetime.ThrowIfCancellationRequested();
        if (session.Credentials.ExpiresAt <= DateTimeOffset.UtcNow)
            throw new CoreApiException("session_expired");
        if (!session.Context.CanOpen)
            throw new CoreApiException("invalid_context");
        var service = session.Context.Organization.Service;
        // Only a writable service whose end time has passed is blocked; a null EndsAt never
        // blocks.
        if (service is { CanWrite: true, EndsAt: { } ended } && ended <= DateTimeOffset.UtcNow)
            throw new CoreApiException("service_read_only");
    }

    public void Validate()
    {
        if (!BusinessManaged || Version < 1 ||
            Status is not ("NEW" or "CONFIRMED" or "DONE") ||
            Lines.Length is < 1 or > 200)
            throw new CoreApiException("order_not_editable");
        if (Status != "NEW" && StockWriteOffAppliedAt is null)
            throw new CoreApiException("order_inventory_inconsistent");
        CoreOrderIntent.Id(OrderId);
        new CoreCheckoutFields(Fields).Validate(false);
        // && binds tighter than ||, so each timestamp is checked only when it is present.
        if (StockWriteOffAppliedAt is not null &&
            !CoreCheckoutSchema.ValidInstant(StockWriteOffAppliedAt) ||
            CompletedAt is not null && !CoreCheckoutSchema.ValidInstant(CompletedAt))
            throw new CoreApiException("invalid_order");
        // Tracks line ids so that a duplicate id fails as an invalid quote.
        var lines = new HashSet<string>(StringComparer.Ordinal);
        decimal total = 0;
        foreach (var line in Lines)
        {
            CoreOrderIntent.Id(line.Id);
            CoreOrderIntent.Id(line.ProductId);
            if (!lines.Add(line.Id) || line.ProductVersion < 1 ||
                CoreQuantity.Normalize(line.Quantity, allowZero: false) != line.Quantity ||
                line.UnitPriceCents is < 0 or > 100_000_000_000 ||
                line.BaseUnitPriceCents is < 0 or > 100_000_000_000 ||
                line.UnitCostCents is < 0 or > 100_000_000_000 || line.Note?.Length > 4000)
                throw new CoreApiException("invalid_original_quote");
            var modifier = 0L;
            if (line.SizeSelection is { } size)
            {
                CoreOrderIntent.Id(size.OptionId);
                if (size.Version < 1 || string.IsNullOrWhiteSpace(size.Name) ||
                    size.Name.Length > 256 || size.ExtraPriceCents is < 0 or > 100_000_000_000)
                    throw new CoreApiException("invalid_original_quote");
                // Without a size selection the modifier stays 0, so the unit price must equal the
                // base price.
                modifier = size.ExtraPriceCents.GetValueOrDefault();
            }
            // A price of 1999 times a quantity of 1.5 gives 2998.5, which rounds away from zero to
            // 2999.
            var rounded = decimal.Round(line.UnitPriceCents * line.Quantity,
                0, MidpointRounding.AwayFromZero);
            // The unit price must be the base price plus the size extra, for example 1000 + 250 =
            // 1250.
            if (line.BaseUnitPriceCents + modifier != line.UnitPriceCents ||
                rounded != line.LineTotalCents || rounded > 100_000_000_000)
                throw new CoreApiException("invalid_original_quote");
            total += rounded;
            // The running total is capped after each line, so an overflow fails as
            // amount_too_large.
            if (total > 100_000_000_000) throw new CoreApiException("amount_too_large");
        }
        // A paid amount without a payment list, or a payment list without a paid amount, is
        // rejected.
        if (AdditionalExpensesCents is < 0 or > 100_000_000_000 ||
            PaidAmountCents is < 0 or > 100_000_000_000 ||
            PaidAmountCents.HasValue != Payments.HasValue)
            throw new CoreApiException("invalid_original_payments");
        if (Payments is { } payments)
        {
            if (payments.Length > 100_000 ||
                payments.Select(static p => p.Id).Distinct(StringComparer.Ordinal).Count() != payments.Length)
                throw new CoreApiException("invalid_original_payments");
            // Only payments without VoidedAt count. Their sum must equal PaidAmountCents and must
            // not exceed the line total, which leaves out additional expenses.
            decimal active = 0;
            foreach (var payment in payments)
            {
                CoreOrderIntent.Id(payment.Id);
                if (payment.AmountCents is <= 0 or > 100_000_000_000)
                    throw new CoreApiException("invalid_original_payments");
                if (payment.VoidedAt is null) active += payment.AmountCents;
            }
            if (active != PaidAmountCents || active > total)
                throw new CoreApiException("invalid_original_payments");
        }
    }

    /// <summary>
    /// Uses `with` to build a copy with fewer fields. When phones is false, protected keys are
    /// dropped. When financial is false, the paid amount, payments, expenses and each line's unit
    /// cost are nulled.
    /// </summary>
    public CoreAmendmentBase Project(bool phones, bool financial) =>
        this with
        {
            Fields = Fields.Where(p => phones || !CoreCheckoutSchema.Protected(p.Key)).ToImmutableDictionary(),
            PaidAmountCents = financial ? PaidAmountCents : null,
            Payments = financial ? Payments : null,
            AdditionalExpensesCents = financial ? AdditionalExpensesCents : null,
            Lines = Lines.Select(l => financial ? l : l with { UnitCostCents = null }).ToImmutableArray()
        };

    public CoreCheckoutRawForm Form(string timezone)
    {
        var values = new Dictionary<CoreCheckoutKey, CoreCheckoutRawValue>();
        foreach (var (key, value) in Fields)
        {
            // Null fields map to the Null raw value and skip formatting.
            if (value.IsNull)
            {
                values[key] = CoreCheckoutRawValue.Null;
                continue;
            }
            var display = value.Kind switch
            {
                CoreCheckoutKind.Boolean => value.Flag == true ? "true" : "false",
                CoreCheckoutKind.Number => value.Number!.Value.ToString(null, CultureInfo.InvariantCulture),
                CoreCheckoutKind.Instant => DisplayDate(value.Text, key, timezone),
                _ => value.Text
            };
            // Instant fields keep their original ISO text beside the localized display string.
            values[key] = new CoreCheckoutRawValue(CoreCheckoutPresence.Value, display,
                value.Kind == CoreCheckoutKind.Instant ? value.Text : null);
        }
        return new CoreCheckoutRawForm(values);
    }

    /// <summary>
    /// When localizing fails but the text is still a valid instant, the raw ISO string is shown.
    /// Other failures propagate.
    /// </summary>
    private static string DisplayDate(string? iso, CoreCheckoutKey key, string timezone)
    {
        try { return CoreCheckoutSchema.LocalDate(iso!, key, timezone); }
        catch (CoreApiException) when (CoreCheckoutSchema.ValidInstant(iso)) { return iso!; }
    }
}
