namespace FuneralCRM.WinUI;

/// <summary>
/// What the Core home page asks its host to open on the stock page: the shortages or the whole
/// list, with the product to highlight if one was picked.
/// </summary>
public sealed record CoreHomeStockRequest(bool Shortage, long? ProductId);
