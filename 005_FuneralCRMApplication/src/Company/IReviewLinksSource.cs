using FuneralCRM.Application.Authentication;
using FuneralCRM.Domain.Company;

namespace FuneralCRM.Application.Company;

/// <summary>
/// Review-request links screen data — a deployment/trial-manageable value, not
/// a product constant. A missing Config/ReviewRequestConfig document is created
/// with defaults on first read (money-truth config — the trial /
/// qr.accessEnabled gate reads its numbers from Firestore, not the UI).
/// </summary>
public interface IReviewLinksSource
{
    /// <summary>
    /// A missing config document is created with defaults on first read.
    /// </summary>
    Task<ReviewRequestConfig> LoadConfigAsync(AuthSession session, CancellationToken cancellationToken);

    /// <summary>
    /// Returns the review links as they are currently stored.
    /// </summary>
    Task<IReadOnlyList<ReviewLinks>> LoadLinksAsync(AuthSession session, CancellationToken cancellationToken);

    /// <summary>
    /// The trial and qr.accessEnabled gate read their numbers from this document, so a change here
    /// changes what that gate decides.
    /// </summary>
    Task SaveConfigAsync(AuthSession session, ReviewRequestConfig config, CancellationToken cancellationToken);

    /// <summary>
    /// Saves one ReviewLinks entry.
    /// </summary>
    Task SaveLinksAsync(AuthSession session, ReviewLinks links, CancellationToken cancellationToken);
}
