using FuneralCRM.Application.Authentication;
using FuneralCRM.Domain.Catalog;

namespace FuneralCRM.Application.Catalog;

/// <summary>
/// Writes through the same firestore_proxy as everything else, signed with the
/// Firebase ID token already in the session — there is no second credential and
/// no logout path on this surface.
///
/// The three Saves return the id of the saved record.
/// </summary>
public interface ICatalogWriter
{
    /// <summary>
    /// Returns the id of the saved product. A new draft gets its id from this call.
    /// </summary>
    Task<long> SaveProductAsync(AuthSession session, ProductDraft draft, CancellationToken cancellationToken);

    /// <summary>
    /// There is no logout path on this surface. An expired token surfaces as an ordinary failure.
    /// </summary>
    Task DeleteProductAsync(AuthSession session, long productId, CancellationToken cancellationToken);

    /// <summary>
    /// Returns the saved category's id. Subcategories reference that id.
    /// </summary>
    Task<long> SaveCategoryAsync(AuthSession session, CategoryDraft draft, CancellationToken cancellationToken);

    /// <summary>
    /// Returns the saved subcategory's id.
    /// </summary>
    Task<long> SaveSubcategoryAsync(AuthSession session, SubcategoryDraft draft, CancellationToken cancellationToken);

    /// <summary>
    /// Works by numeric id, the same id that SaveSubcategoryAsync returned.
    /// </summary>
    Task DeleteSubcategoryAsync(AuthSession session, long subcategoryId, CancellationToken cancellationToken);
}
