namespace FuneralCRM.Domain.Dispatch;

/// <summary>Строка списка заявок с признаками ожидания и сбоя.</summary>
public sealed record RequestRow(OrderRequestRecord Request, bool Pending, bool Failed = false);
