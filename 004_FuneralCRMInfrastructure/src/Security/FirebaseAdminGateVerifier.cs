/*
 * Sends an administrator password to a Firebase HTTPS callable function, authorised by the
 * session's ID token, and turns the reply into an AdminGateVerification. VerifyAsync builds the
 * POST from the endpoint that FirebaseFunctionsOptions resolves, then hands the status code and
 * raw body to Parse. Parse sends a 200 reply to ParseResult; for any other reply it checks the
 * callable error status first and the HTTP status second. Transport errors map to Offline, other
 * exceptions to Unknown, and cancellation by the caller is rethrown.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Security;
using FuneralCRM.Domain.Security;

namespace FuneralCRM.Infrastructure.Security;

/// <summary>Calls the administrator-access Cloud Function over HTTPS.</summary>
public sealed class FirebaseAdminGateVerifier : IAdminGateVerifier
{
    /// <summary>
    /// Endpoint appends this name to the base URL unless the configured base URL already contains
    /// it.
    /// </summary>
    public const string FunctionName = "verifyAdminGatePassword";
    private readonly HttpClient _httpClient;
    private readonly FirebaseFunctionsOptions _options;

    public FirebaseAdminGateVerifier(HttpClient httpClient, FirebaseFunctionsOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Validating here makes bad configuration fail when the verifier is built rather than on
        // the first request; Endpoint validates again on each call.
        options.Validate();
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _options = options;
    }

    public async Task<AdminGateVerification> VerifyAsync(AuthSession session, string password, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        // Catch order matters: a cancellation the caller requested is rethrown, while a
        // TaskCanceledException from any other source, such as an HttpClient timeout, is treated
        // as Offline.
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, _options.Endpoint(FunctionName));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.IdToken);
            // The callable protocol expects the arguments wrapped in a data object, so the body
            // serialises as {"data":{"password":...}}.
            request.Content = JsonContent.Create(new { data = new { password } });
            using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // The body is read whatever the status, because error replies carry the callable
            // status that Parse checks.
            string body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            return Parse(response.StatusCode, body);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
        catch (TaskCanceledException) { return Failed(AdminGateFailure.Offline); }
        catch (HttpRequestException) { return Failed(AdminGateFailure.Offline); }
        catch (Exception) { return Failed(AdminGateFailure.Unknown); }
    }

    /// <summary>
    /// A failed verification never carries an unlock duration.
    /// </summary>
    private static AdminGateVerification Failed(AdminGateFailure failure) => new(false, null, failure);
    private static AdminGateVerification Parse(HttpStatusCode statusCode, string body)
    {
        // Yields null when the body is not JSON or has no error.status.
        string? status = ErrorStatus(body);
        if (statusCode == HttpStatusCode.OK) return ParseResult(body);
        // Firebase HTTPS callable status strings take precedence over the gateway status.
        if (string.Equals(status, "PERMISSION_DENIED", StringComparison.Ordinal) || string.Equals(status, "UNAUTHENTICATED", StringComparison.Ordinal)) return Failed(AdminGateFailure.Forbidden);
        // For example, a 400 whose body has status FAILED_PRECONDITION gives NotConfigured, and a
        // 500 with UNAUTHENTICATED gives Forbidden rather than Offline.
        if (string.Equals(status, "FAILED_PRECONDITION", StringComparison.Ordinal)) return Failed(AdminGateFailure.NotConfigured);
        // With no recognised callable status, the HTTP status decides; any 5xx counts as
        // Offline and unlisted codes as Unknown.
        return statusCode switch {
            HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => Failed(AdminGateFailure.Forbidden),
            HttpStatusCode.BadRequest => Failed(AdminGateFailure.NotConfigured),
            HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests => Failed(AdminGateFailure.Offline),
            _ when (int)statusCode >= 500 => Failed(AdminGateFailure.Offline),
            _ => Failed(AdminGateFailure.Unknown),
        };
    }

    private static AdminGateVerification ParseResult(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            // A 200 without a result object is Unknown, not WrongPassword.
            if (!document.RootElement.TryGetProperty("result", out JsonElement result)) return Failed(AdminGateFailure.Unknown);
            // Only the JSON literal true counts; a missing flag, false, "true" or 1 all give
            // WrongPassword.
            if (!(result.TryGetProperty("success", out JsonElement success) && success.ValueKind == JsonValueKind.True)) return Failed(AdminGateFailure.WrongPassword);
            // The duration stays null when absent, not a number, or not a whole Int32, so 2.5 or
            // 3e10 yield a success with no duration.
            int? duration = result.TryGetProperty("unlockDurationMinutes", out JsonElement value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int minutes) ? minutes : null;
            return new AdminGateVerification(true, duration, null);
        }
        catch (JsonException) { return Failed(AdminGateFailure.Unknown); }
    }
    private static string? ErrorStatus(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            return document.RootElement.TryGetProperty("error", out JsonElement error) && error.TryGetProperty("status", out JsonElement status) ? status.GetString() : null;
        }
        catch (JsonException) { return null; }
    }
}
