/*
 * Immutable value-equal records for adding or removing a payment; deletion allows a null order id.
 */
namespace FuneralCRM.Domain.Outbox;

public sealed record PaymentUploadPayload(
    long PaymentId,
    long OrderId,
    long Amount,
    string Type,
    string Note,
    long CreatedAt);

public sealed record PaymentDeletePayload(long PaymentId, long? OrderId, long UpdatedAt);
