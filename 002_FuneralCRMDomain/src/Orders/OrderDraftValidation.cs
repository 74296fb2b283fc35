/*
 * Pairs a validity flag with a read-only list of error messages.
 */
namespace FuneralCRM.Domain.Orders;

public sealed record OrderDraftValidation(
    bool IsValid,
    IReadOnlyList<string> Errors);
