namespace FuneralCRM.Domain.Dispatch;

/// <summary>Выгрузка заявок одним пакетом с моментом синхронизации.</summary>
public sealed record RequestsSnapshot(
    IReadOnlyList<OrderRequestRecord> Requests,
    DateTimeOffset SynchronizedAtUtc);

/// <summary>
/// Заявка на заказ вместе с данными о её назначении исполнителю.
/// </summary>
/// <param name="ClientPhoneMasked">Телефон клиента в замаскированном виде.</param>
public sealed record OrderRequestRecord(
    long Id,
    string? ClientName = null,
    string? ClientPhone = null,
    string? Address = null,
    string? Source = null,
    string? Note = null,
    string Status = "NEW",
    long? OrderId = null,
    string? AssignedToId = null,
    string? AssignedToName = null,
    string? AssignedById = null,
    string? AssignedByName = null,
    string? AssignmentStatus = null,
    string? AssignmentComment = null,
    DateTimeOffset? AssignmentUpdatedAt = null,
    string? CancelReason = null,
    DateTimeOffset CreatedAt = default,
    DateTimeOffset UpdatedAt = default,
    string? ClientPhoneMasked = null);
