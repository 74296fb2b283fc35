/*
 * Immutable value holding an option's id, version, name and optional extra price in cents.
 */
namespace FuneralCRM.Application.CoreApi;

public sealed record CoreSizeSelectionQuote(string OptionId, int Version, string Name, long? ExtraPriceCents);
