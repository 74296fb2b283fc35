namespace FuneralCRM.Domain.Stock;

/// <summary>One atomic stock change with an idempotency key.</summary>
public sealed record StockMove(string Key, long ProductId, int Delta, string Reason, long? OrderId);
