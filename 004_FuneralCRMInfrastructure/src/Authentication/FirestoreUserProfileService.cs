using FuneralCRM.Application.Authentication;
using FuneralCRM.Contracts.Authentication;
using FuneralCRM.Infrastructure.Firestore;

namespace FuneralCRM.Infrastructure.Authentication;

/// <summary>Reads the global profile document users/{uid}.</summary>
public sealed class FirestoreUserProfileService(HttpClient httpClient, FirestoreProfileOptions options) : IUserProfileService
{
    /// <summary>Null when the user has no profile document; any other failure throws.</summary>
    public async Task<UserProfileDocument?> GetAsync(string userId, string idToken, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(userId);
        var document = await FirestoreRest.GetAsync(httpClient, options.Paths.DocumentUrl("users", userId), idToken, cancellationToken).ConfigureAwait(false);
        if (document is null) return null;
        var phones = document.Strings("phones");
        var phone = document.FirstString("phone") ?? phones.FirstOrDefault();
        return new UserProfileDocument(
            userId,
            document.FirstString("name", "displayName", "fullName"),
            document.FirstString("email"),
            document.FirstString("role", "roleCode"),
            phone,
            // A profile without the flag is an active one.
            document.Boolean("isActive") ?? true,
            phones.Count > 0 ? phones : phone is null ? [] : [phone]);
    }
}
