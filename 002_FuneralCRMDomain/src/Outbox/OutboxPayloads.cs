namespace FuneralCRM.Domain.Outbox;
/// <summary>
/// The removed id lists carry deletions of items and contacts, which the Items and Contacts lists
/// alone cannot express.
/// </summary>
public sealed record OrderUploadPayload(
    long OrderId,
    IReadOnlyDictionary<string, OutboxFieldValue> Order,
    IReadOnlyList<OrderItemPayload> Items,
    IReadOnlyList<OrderContactPayload> Contacts,
    IReadOnlyList<long> RemovedItemIds,
    IReadOnlyList<long> RemovedContactIds,
    string? ClientPhone = null);
/// <summary>
/// UpdatedAt is in the payload so that the receiving side gets the time of the change itself.
/// </summary>
public sealed record ContactUpsertPayload(
    string SubjectType,
    string SubjectId,
    string? Phone,
    IReadOnlyList<string> AltPhones,
    long UpdatedAt);
/// <summary>
/// A change of the user's own call-back number, written to users/{Uid}.
/// </summary>
public sealed record ProfileUpdatePayload(string Uid, string Phone);
