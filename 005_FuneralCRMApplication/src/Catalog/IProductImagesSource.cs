using FuneralCRM.Application.Authentication;
using FuneralCRM.Domain.Catalog;

namespace FuneralCRM.Application.Catalog;

/// <summary>
/// The photos of one product.
/// </summary>
public interface IProductImagesSource
{
    /// <summary>
    /// Returns the photos of a single product, selected by its id.
    /// </summary>
    Task<IReadOnlyList<ProductImage>> LoadAsync(AuthSession session, long productId, CancellationToken cancellationToken);
}
