/*
 * Carries a serialized amendment body with its estimated total and line quotes.
 */
using System;
using System.Collections.Immutable;

namespace FuneralCRM.Application.CoreApi;

public sealed record CoreAmendmentPlan(
    ReadOnlyMemory<byte> Body,
    long EstimatedTotalCents,
    ImmutableArray<CoreAmendmentQuote> Quotes);
