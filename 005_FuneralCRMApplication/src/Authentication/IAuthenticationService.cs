using FuneralCRM.Contracts.Authentication;

namespace FuneralCRM.Application.Authentication;

/// <summary>
/// Firebase Auth password sign-in. Classifying the failure is left to the caller, using the
/// response message.
/// </summary>
public interface IAuthenticationService
{
    /// <summary>
    /// One exchange attempt against Firebase Auth. The result carries the
    /// server's own error message, on which <see cref="InvalidCredentialsClassifier"/>
    /// decides whether the failure was a wrong password or site trouble — never on
    /// the HTTP status.
    /// </summary>
    Task<FirebasePasswordSignInResponse> SignInAsync(string email, string password, CancellationToken cancellationToken);
}
