using FuneralCRM.Application.Authentication;
using FuneralCRM.Domain.Cemeteries;

namespace FuneralCRM.Application.Cemeteries;

/// <summary>A full read of both Cemeteries collections from the ProdCRM proxy.</summary>
public interface ICemeteriesRemoteSource
{
    /// <summary>
    /// One full read covering both cemeteries collections.
    /// </summary>
    Task<CemeteriesSnapshot> DownloadAsync(AuthSession session, CancellationToken cancellationToken);
}
