/*
 * Reads one user's profile document by user id and ID token; the result may be null.
 */
using FuneralCRM.Contracts.Authentication;

namespace FuneralCRM.Application.Authentication;

public interface IUserProfileService
{
    Task<UserProfileDocument?> GetAsync(string userId, string idToken, CancellationToken cancellationToken);
}
