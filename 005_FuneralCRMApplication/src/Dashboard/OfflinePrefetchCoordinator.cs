using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Catalog;
using FuneralCRM.Application.Orders;
using FuneralCRM.Domain.Orders;

namespace FuneralCRM.Application.Dashboard;

/// <summary>What a prefetch kept: the catalog, and how many order cards were saved or could not be.</summary>
public sealed record OfflinePrefetchResult(bool CatalogSaved, int OrdersSaved, int OrdersFailed);

/// <summary>
/// Readies the program for working offline: loads (and so keeps) the catalog, the orders list and
/// the cards of the orders in work.
/// </summary>
public sealed class OfflinePrefetchCoordinator(CatalogCoordinator catalog, OrdersCoordinator orders, OrderDetailsCoordinator details)
{
    public async Task<OfflinePrefetchResult> RunAsync(AuthSession session, CancellationToken cancellationToken = default)
    {
        var catalogSaved = (await catalog.LoadAsync(session, cancellationToken).ConfigureAwait(false)).Source == CatalogDataSource.Remote;
        var list = await orders.LoadAsync(session, cancellationToken).ConfigureAwait(false);
        if (list.Source != OrdersDataSource.Remote) return new OfflinePrefetchResult(catalogSaved, 0, 0);
        int saved = 0, failed = 0;
        foreach (var orderId in OrdersProjection.ForOfflinePrefetch(list.Snapshot.Orders))
        {
            if ((await details.LoadAsync(session, orderId, cancellationToken).ConfigureAwait(false)).Source == OrderDetailsDataSource.Remote) saved++;
            else failed++;
        }
        return new OfflinePrefetchResult(catalogSaved, saved, failed);
    }
}
