/*
 * Signs a user in with email and password by posting JSON to the Firebase Identity Toolkit
 * signInWithPassword endpoint, with the validated API key in the query string. A successful body
 * is deserialized into the sign-in response. A failing status or a null body becomes a
 * FirebaseAuthenticationException whose ProviderCode holds Firebase's error code, EMPTY_RESPONSE,
 * or AUTH_FAILED when the error body can't be read.
 */
using System.Net.Http.Json;
using FuneralCRM.Application.Authentication;
using FuneralCRM.Contracts.Authentication;

namespace FuneralCRM.Infrastructure.Authentication;

public sealed class FirebaseAuthenticationService : IAuthenticationService
{
    private readonly HttpClient _httpClient;
    private readonly FirebaseAuthOptions _options;

    public FirebaseAuthenticationService(HttpClient httpClient, FirebaseAuthOptions options)
    {
        // Validating first means a blank key fails when the service is constructed, not on the
        // first sign-in.
        options.Validate();
        _httpClient = httpClient;
        _options = options;
    }

    public async Task<FirebasePasswordSignInResponse> SignInAsync(string email, string password, CancellationToken cancellationToken)
    {
        var request = new FirebasePasswordSignInRequest(email, password, ReturnSecureToken: true);
        // The key is escaped because it travels as a query parameter.
        var url = FirebaseEndpoints.IdentityToolkitBase + "/accounts:signInWithPassword?key=" + Uri.EscapeDataString(_options.ApiKey);
        using var response = await _httpClient.PostAsJsonAsync(url, request, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new FirebaseAuthenticationException(await ReadProviderErrorCodeAsync(response, cancellationToken).ConfigureAwait(false));
        }

        return await response.Content.ReadFromJsonAsync<FirebasePasswordSignInResponse>(cancellationToken).ConfigureAwait(false)
            ?? throw new FirebaseAuthenticationException("EMPTY_RESPONSE");
    }

    // Firebase's `error.message` carries the machine-readable error code.
    private static async Task<string> ReadProviderErrorCodeAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            using var document = await System.Text.Json.JsonDocument.ParseAsync(
                await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false),
                cancellationToken: cancellationToken).ConfigureAwait(false);
            // For {"error":{"message":"INVALID_PASSWORD"}} this returns INVALID_PASSWORD; a
            // missing property or a JSON null message yields AUTH_FAILED.
            return document.RootElement.TryGetProperty("error", out var error)
                && error.TryGetProperty("message", out var message)
                ? (message.GetString() ?? "AUTH_FAILED")
                : "AUTH_FAILED";
        }
        catch (System.Text.Json.JsonException)
        {
            return "AUTH_FAILED";
        }
        catch (InvalidOperationException)
        {
            // TryGetProperty and GetString throw this when an element has the wrong kind, such as
            // an array root or a numeric message.
            return "AUTH_FAILED";
        }
    }
}

public sealed class FirebaseAuthenticationException(string providerCode) : Exception("Firebase authentication failed.")
{
    public string ProviderCode { get; } = providerCode;
}
