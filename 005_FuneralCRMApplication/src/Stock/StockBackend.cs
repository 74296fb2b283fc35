namespace FuneralCRM.Application.Stock;

using FuneralCRM.Application.Authentication;
using FuneralCRM.Domain.Staff;
using FuneralCRM.Domain.Stock;

/// <summary>Which data path a screen is: the production one or the chosen Core UAT profile.</summary>
public enum StockBackend { Firestore, CoreApi }

/// <summary>
/// Whether a stock screen may change quantities by hand. Only the Core path writes them from the
/// stock screen; on the production path the screen shows stock and says why it cannot change it.
/// </summary>
public static class StockWriteGate
{
    public static bool AllowsManualWrites(StockBackend backend) => backend == StockBackend.CoreApi;

    public static string? BlockReason(StockBackend backend) => AllowsManualWrites(backend)
        ? null
        : "Изменение остатков доступно только при входе через сервер.";
}
