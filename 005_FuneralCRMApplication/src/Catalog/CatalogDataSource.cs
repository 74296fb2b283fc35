namespace FuneralCRM.Application.Catalog;

/// <summary>Where the catalog currently shown came from.</summary>
public enum CatalogDataSource
{
    /// <summary>
    /// Nothing has loaded yet, from either the cache or the server.
    /// </summary>
    Empty,

    /// <summary>Present before the remote read finishes, possibly without a signal.</summary>
    LocalCache,

    /// <summary>
    /// Came from a completed server read.
    /// </summary>
    Remote
}
