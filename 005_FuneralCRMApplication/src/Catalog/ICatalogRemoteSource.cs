/*
 * Downloads a catalog snapshot for an auth session, cancellable through the passed token.
 */
using FuneralCRM.Application.Authentication;
using FuneralCRM.Domain.Catalog;

namespace FuneralCRM.Application.Catalog;

public interface ICatalogRemoteSource
{
    Task<CatalogSnapshot> DownloadAsync(AuthSession session, CancellationToken cancellationToken);
}
