/*
 * Drives the Firebase sign-in, session restore, profile edit and logout coordinators against the
 * fixture's stubbed HTTP server, and checks both their outcomes and the requests they send. Login
 * and Restore wire the coordinators over the fixture's shared HTTP client, tenant context, session
 * store and data guard. Firebase registers the default answers for password sign-in, tenant login,
 * token refresh and the user profile document. A test can replace one of those answers afterwards,
 * because the server tries the newest route first. The asserted request contents pin the sign-in
 * sequence: password sign-in, then tenant login with the first token, then token refresh, then the
 * profile read with the fresh token.
 */
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Profile;
using FuneralCRM.Application.Security;
using FuneralCRM.Domain.Outbox;
using FuneralCRM.Domain.Security;
using FuneralCRM.Infrastructure.Authentication;
using FuneralCRM.Infrastructure.Security;
using FuneralCRM.Persistence;
using FuneralCRM.Tests.Support;

namespace FuneralCRM.Tests.Session;

public class SessionTests
{
    /// <summary>
    /// Records only the operation name of each reported background failure; the exception itself is
    /// dropped.
    /// </summary>
    private sealed class Failures : IBackgroundFailureSink
    {
        public List<string> Reported { get; } = new();
        public void Report(string operation, Exception exception) => Reported.Add(operation);
    }

    /// <summary>
    /// Builds a login coordinator whose post-login bootstrap has one task, which persists the
    /// session to the fixture's store. The bootstrap is returned as well, so a test can await its
    /// Completion before reading that store.
    /// </summary>
    private static (LoginCoordinator Login, PostLoginBootstrap Bootstrap) Login(FirebaseFixture f)
    {
        var bootstrap = new PostLoginBootstrap([new AuthSessionPersistenceTask(f.Sessions)], new Failures());
        var login = new LoginCoordinator(
            new FirebaseAuthenticationService(f.Http, new FirebaseAuthOptions("api-key")),
            new FirebaseTenantLoginService(f.Http, FirebaseFunctionsOptions.FromEnvironment(FirebaseFixture.ProjectId, "europe-west3")),
            new FirebaseTokenRefreshService(f.Http, new FirebaseAuthOptions("api-key")),
            f.Tenant,
            new FirestoreUserProfileService(f.Http, f.Options),
            bootstrap,
            f.DataGuard);
        return (login, bootstrap);
    }

    /// <summary>
    /// Registers the happy-path Firebase answers. The tenant login reports role manager while the
    /// profile document says admin, so a test can tell which source the session role comes from.
    /// The active flag feeds the profile's isActive field.
    /// </summary>
    private static void Firebase(FirebaseFixture f, string tenantId = FirebaseFixture.TenantId, bool active = true)
    {
        f.Server.On("POST", "/v1/accounts:signInWithPassword",
            new { localId = FirebaseFixture.UserId, email = "User@example.org", idToken = "first-token", refreshToken = "first-refresh", expiresIn = "3600" });
        f.Server.On("POST", "/tenantLogin",
            new { result = new { success = true, tenantId, tenantName = "Ритуал", role = "manager", perms = new[] { "canSeeClientPhone" }, subscriptionStatus = "active" } });
        f.Server.On("POST", "/v1/token",
            new { user_id = FirebaseFixture.UserId, id_token = "fresh-token", refresh_token = "fresh-refresh", expires_in = "3600" });
        f.Server.On("GET", FirebaseFixture.Documents + "/users/" + FirebaseFixture.UserId, FirebaseFixture.Doc("users/" + FirebaseFixture.UserId,
            new Dictionary<string, object?> { ["name"] = "Анна", ["role"] = "admin", ["phone"] = "+375291234567", ["isActive"] = active }));
    }

    [Fact]
    public async Task Sign_in_with_email_password_and_unp_opens_the_tenant_and_saves_the_session()
    {
        using var f = new FirebaseFixture();
        Firebase(f);
        var (login, bootstrap) = Login(f);

        var result = await login.SignInAsync("190000001", " User@Example.org ", "secret");
        // Session persistence runs as a bootstrap task, so the test waits for it here; the store
        // check further down depends on this wait.
        await bootstrap.Completion;

        Assert.Equal(LoginOutcome.Success, result.Outcome);
        var session = result.Session!;
        // The session carries the refreshed tokens rather than those from the password sign-in.
        // Its role is Admin, taken from the profile document, not manager from the tenant login.
        Assert.Equal(("fresh-token", "fresh-refresh", UserRole.Admin, FirebaseFixture.TenantId), (session.IdToken, session.RefreshToken, session.Role, session.TenantId));
        Assert.Equal(FirebaseFixture.TenantId, f.Tenant.TenantId);
        // The email was typed with surrounding spaces and capitals, and it reaches Firebase
        // trimmed and lower-cased.
        Assert.Equal("user@example.org", Assert.Single(f.Server.To("POST", "signInWithPassword")).Json.GetProperty("email").GetString());
        var tenantLogin = Assert.Single(f.Server.To("POST", "/tenantLogin")).Json.GetProperty("data");
        // The tenant login is sent the unp and the first id token, so it runs before the refresh
        // that produces fresh-token.
        Assert.Equal(("190000001", "first-token"), (tenantLogin.GetProperty("unp").GetString(), tenantLogin.GetProperty("idToken").GetString()));
        // The refresh is form-encoded and uses the refresh token from the password sign-in. The
        // profile read that follows carries the refreshed token as a bearer header.
        Assert.Contains("refresh_token=first-refresh", Assert.Single(f.Server.To("POST", "/v1/token")).Body);
        Assert.Equal("Bearer fresh-token", Assert.Single(f.Server.To("GET", "/users/")).Authorization);
        Assert.Equal("fresh-token", (await f.Sessions.LoadAsync(default))!.IdToken);
        // The data marker file now holds the signed-in tenant id; the purge test below relies on
        // this marker.
        Assert.Equal(FirebaseFixture.TenantId, await new FileTenantDataMarkerStore(f.Folder["data-tenant.v1"]).LoadAsync(default));
    }

    [Theory]
    [InlineData("PERMISSION_DENIED", LoginOutcome.TenantAccessDenied)]
    [InlineData("FAILED_PRECONDITION", LoginOutcome.SubscriptionInactive)]
    public async Task A_refused_tenant_login_is_told_apart_and_opens_nothing(string status, LoginOutcome expected)
    {
        using var f = new FirebaseFixture();
        Firebase(f);
        // Overrides the default tenant login with a 403 error; each of the two error statuses must
        // map to its own outcome.
        f.Server.On("POST", "/tenantLogin", new { error = new { status, message = "no" } }, 403);

        var result = await Login(f).Login.SignInAsync("190000001", "user@example.org", "secret");

        Assert.Equal(expected, result.Outcome);
        Assert.Null(f.Tenant.TenantId);
        // Once the tenant login is refused, no tenant is set and no token refresh is requested.
        Assert.Empty(f.Server.To("POST", "/v1/token"));
    }

    [Fact]
    public async Task A_disabled_profile_or_a_bad_unp_signs_nobody_in()
    {
        using var f = new FirebaseFixture();
        // The profile document is stubbed with isActive false.
        Firebase(f, active: false);
        var (login, _) = Login(f);

        // A disabled profile ends sign-in as AccountDisabled even though the tenant login itself
        // succeeded, and the tenant context stays empty.
        Assert.Equal(LoginOutcome.AccountDisabled, (await login.SignInAsync("190000001", "user@example.org", "secret")).Outcome);
        Assert.Null(f.Tenant.TenantId);
        // A two-digit unp fails validation, and the coordinator's State carries the fixed
        // validation message.
        Assert.Equal(LoginOutcome.ValidationFailed, (await login.SignInAsync("12", "user@example.org", "secret")).Outcome);
        Assert.Equal(LoginCoordinator.UnpValidationMessage, login.State.ErrorMessage);
    }

    [Fact]
    public async Task Signing_into_another_organisation_purges_the_previous_ones_local_data()
    {
        using var f = new FirebaseFixture();
        // Leaves a marker for another tenant and creates two local folders. After signing into
        // tenant-1, only the orders folder is purged, core-api-v1 survives, and the marker is
        // rewritten.
        await new FileTenantDataMarkerStore(f.Folder["data-tenant.v1"]).SaveAsync("old-tenant", default);
        Directory.CreateDirectory(f.Folder["orders"]);
        Directory.CreateDirectory(f.Folder["core-api-v1"]);
        Firebase(f);

        Assert.Equal(LoginOutcome.Success, (await Login(f).Login.SignInAsync("190000001", "user@example.org", "secret")).Outcome);

        Assert.False(Directory.Exists(f.Folder["orders"]));
        Assert.True(Directory.Exists(f.Folder["core-api-v1"]));
        Assert.Equal(FirebaseFixture.TenantId, await new FileTenantDataMarkerStore(f.Folder["data-tenant.v1"]).LoadAsync(default));
    }

    /// <summary>
    /// Builds a restore coordinator over the same store, refresh service and tenant context. Its
    /// bootstrap has no tasks, so nothing runs after a restore.
    /// </summary>
    private static SessionRestoreCoordinator Restore(FirebaseFixture f) => new(
        f.Sessions,
        new FirebaseTokenRefreshService(f.Http, new FirebaseAuthOptions("api-key")),
        new PostLoginBootstrap([], new Failures()),
        tenantContext: f.Tenant,
        dataGuard: f.DataGuard);

    [Fact]
    public async Task A_saved_session_is_restored_with_fresh_tokens()
    {
        using var f = new FirebaseFixture();
        // The saved session holds id-token, and the stubbed refresh answers with fresh-token.
        await f.Sessions.SaveAsync(f.Session(), default);
        Firebase(f);

        var result = await Restore(f).RestoreAsync();

        Assert.Equal(SessionRestoreOutcome.Restored, result.Outcome);
        Assert.Equal("fresh-token", result.Session!.IdToken);
        Assert.Equal(FirebaseFixture.TenantId, f.Tenant.TenantId);
    }

    [Fact]
    public async Task Restore_keeps_the_session_offline_and_drops_a_revoked_one()
    {
        using var f = new FirebaseFixture();
        await f.Sessions.SaveAsync(f.Session(), default);
        // With the server unreachable, the stored session is kept with its tokens unrefreshed, and
        // the outcome is RestoredOffline.
        f.Server.Offline = true;
        var offline = await Restore(f).RestoreAsync();
        Assert.Equal(SessionRestoreOutcome.RestoredOffline, offline.Outcome);
        Assert.Equal("id-token", offline.Session!.IdToken);

        f.Server.Offline = false;
        // A refresh refused with TOKEN_EXPIRED counts as revoked: the stored session is deleted
        // and the tenant context is left empty.
        f.Server.On("POST", "/v1/token", new { error = new { message = "TOKEN_EXPIRED" } }, 400);
        var revoked = await Restore(f).RestoreAsync();
        Assert.Equal(SessionRestoreOutcome.Revoked, revoked.Outcome);
        Assert.Null(await f.Sessions.LoadAsync(default));
        Assert.Null(f.Tenant.TenantId);
    }

    [Fact]
    public async Task Editing_the_profile_phone_queues_the_change_and_updates_the_session()
    {
        using var f = new FirebaseFixture();
        // SignedIn only sets the tenant context; the session is neither saved nor put in the host
        // before the edit.
        var session = f.SignedIn();
        Firebase(f);
        var profile = new ProfileCoordinator(new FirestoreUserProfileService(f.Http, f.Options), f.Outbox, f.Host, f.Sessions);

        // A five-digit number is rejected with the coordinator's fixed message. The next call's
        // number, written with spaces, brackets and dashes, is accepted and returned normalized.
        Assert.Equal(ProfileCoordinator.InvalidPhoneMessage, (await profile.SavePhoneAsync(session, "12345")).ErrorMessage);
        var saved = await profile.SavePhoneAsync(session, "+375 (33) 765-43-21");

        Assert.True(saved.Success);
        // Exactly one operation is queued, and it is a ProfileUpdate.
        var operation = Assert.Single((await f.Outbox.LoadAsync(session)).Operations);
        Assert.Equal(OutboxTypes.ProfileUpdate, operation.Type);
        // The host's current session takes the normalized phone straight away.
        Assert.Equal(saved.Normalized, f.Host.Current!.Phone);
        // The loaded view marks the phone as pending and shows the queued value, while the name
        // still comes from the server profile document.
        var view = await profile.LoadAsync(session);
        Assert.True(view.PendingPhone);
        Assert.Equal(saved.Normalized, view.Phone);
        Assert.Equal("Анна", view.Name);
    }

    [Fact]
    public async Task Logout_clears_the_session_queue_cart_and_tenant_data()
    {
        using var f = new FirebaseFixture();
        var session = f.SignedIn();
        // Seeds each kind of local state that logout is expected to clear: the stored session, the
        // host, one outbox operation, one cart item and a pin file in the app-data folder.
        await f.Sessions.SaveAsync(session, default);
        f.Host.Set(session);
        await f.Outbox.EnqueueAsync(session, OutboxTypes.ProfileUpdate, session.UserId, "{}");
        await f.Cart.ReplaceAsync(session, [new FuneralCRM.Domain.Cart.CartItem(7, "Венок", 5000, "шт", "", 1, "", 1)]);
        File.WriteAllText(f.Folder["pin.v1"], "x");
        var gate = new AdminGateCoordinator(new FirebaseAdminGateVerifier(f.Http, new FirebaseFunctionsOptions(FirebaseFixture.ProjectId)));
        var logout = new LogoutCoordinator(f.Sessions, f.Host, f.Outbox, f.Cart, gate, new LocalDataPurge(f.Folder.Path), f.Tenant);

        // Before logout, with an outbox operation and a cart item present, the preview yields a
        // warning; after logout, the same call yields none.
        Assert.NotNull(LogoutPreviewFormat.Warning(await logout.PrepareAsync(session)));
        await logout.LogoutAsync(session);

        Assert.Null(await f.Sessions.LoadAsync(default));
        Assert.Null(f.Host.Current);
        Assert.Null(f.Tenant.TenantId);
        Assert.Empty((await f.Outbox.LoadAsync(session)).Operations);
        Assert.Empty((await f.Cart.LoadAsync(session)).Items);
        Assert.False(File.Exists(f.Folder["pin.v1"]));
        Assert.Null(LogoutPreviewFormat.Warning(await logout.PrepareAsync(session)));
    }
}
