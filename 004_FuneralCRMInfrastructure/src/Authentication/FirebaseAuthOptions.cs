/*
 * Carries the Firebase API key; Validate throws InvalidOperationException when the key is null,
 * empty or whitespace.
 */
namespace FuneralCRM.Infrastructure.Authentication;

public sealed record FirebaseAuthOptions(string ApiKey)
{
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(ApiKey))
        {
            throw new InvalidOperationException("Firebase API key must be supplied by secure app configuration.");
        }
    }
}
