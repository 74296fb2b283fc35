/*
 * Sets up a Core API client whose session keeps credentials in a protected file inside a temporary
 * folder, and whose HTTP traffic goes to the in-process test server. The /api/v1/me answer is
 * built from the current context on every request. SignInAsync replaces that context with a chosen
 * role, permission set and write flag before logging in, so the login answer and later /me calls
 * both report it.
 */
using FuneralCRM.Application.CoreApi;
using FuneralCRM.Infrastructure.CoreApi;
using FuneralCRM.Persistence.Authentication;

namespace FuneralCRM.Tests.Support;

/// <summary>
/// A Core API client as App builds it — the session over the protected credential store — with its
/// HTTP client over the test server, and a signed-in organisation.
/// </summary>
public sealed class CoreFixture : IDisposable
{
    public const string Token = "tok_abcdefghijklmnopqrstuvwxyz0123456789ABC";
    public static readonly string UserId = "11111111-1111-1111-1111-111111111111";
    public static readonly string TenantId = "22222222-2222-2222-2222-222222222222";

    public TempFolder Folder { get; } = new();
    public TestServer Server { get; } = new();
    public TestProtector Protector { get; } = new();
    public CoreApiClient Api { get; }

    public CoreFixture()
    {
        // Credentials live in the credentials.v1 file of the temporary folder, written through the
        // fixture's TestProtector.
        var session = new CoreApiSession(new ProtectedFileCoreCredentialStore(Folder["credentials.v1"], Protector));
        Api = new CoreApiClient(new HttpClient(Server), session);
        // The responder reads the current field when each request arrives, not when the route is
        // registered, and stamps an expiry eight hours after that moment.
        Server.On("GET", "/api/v1/me", _ => (200, new { user = User, context = current, expiresAt = DateTimeOffset.UtcNow.AddHours(8) }));
    }

    public static object User => new { id = UserId, email = "owner@example.org", displayName = "Иван Петров" };

    /// <summary>
    /// Without perms, the organisation gets all five default permissions. Setting canWrite to false
    /// also turns the state into read_only and sets service.canWrite to false.
    /// </summary>
    public static object Context(string role = "OWNER", string[]? perms = null, bool canWrite = true) => new
    {
        state = canWrite ? "ready" : "read_only",
        organization = new
        {
            tenantId = TenantId,
            tenantName = "Ритуал",
            unp = "190000001",
            role,
            perms = perms ?? new[] { "canSeeClientPhone", "canSeeFinancials", "canManageCatalog", "canManageSalary", "canManageKb" },
            country = new { countryCode = "BY", countryPackVersion = "BY-1", currency = "BYN", timezone = "Europe/Minsk", taxIdType = "UNP", documentsReady = true, schemaVersion = 1 },
            service = new { status = "active", endsAt = (string?)null, seatsLimit = 10, canRead = true, canWrite },
        },
    };

    private object current = Context();

    /// <summary>Signs in through the client as the login page does.</summary>
    public async Task<CoreContext> SignInAsync(string role = "OWNER", string[]? perms = null, bool canWrite = true)
    {
        // Each call re-registers the login route; because the server tries the newest route first,
        // the latest sign-in answer wins.
        current = Context(role, perms, canWrite);
        Server.On("POST", "/api/v1/auth/login", _ => (200, new { token = Token, expiresAt = DateTimeOffset.UtcNow.AddHours(8), user = User, context = current }));
        return await Api.LoginAsync("owner@example.org", "secret");
    }

    public void Dispose() => Folder.Dispose();
}
