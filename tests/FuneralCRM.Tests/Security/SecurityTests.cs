/*
 * Tests for the app's security and update coordinators. They cover the PIN lock with its idle
 * timeout and try limit, and the admin gate that a cloud function opens for a limited window. They
 * also cover per-user access grants read from and written to Firestore, the provider that keeps
 * the user's own grants, and the release check with a hash-verified installer download. Two test
 * clocks let timeouts be stepped without waiting. The fake server from FirebaseFixture answers
 * each request, or is switched offline mid-test to reach the cached and failure paths.
 */
using System.Security.Cryptography;
using FuneralCRM.Application.Security;
using FuneralCRM.Application.Updates;
using FuneralCRM.Domain.Security;
using FuneralCRM.Domain.Staff;
using FuneralCRM.Domain.Updates;
using FuneralCRM.Infrastructure.Security;
using FuneralCRM.Infrastructure.Updates;
using FuneralCRM.Persistence.Security;
using FuneralCRM.Persistence.Staff;
using FuneralCRM.Tests.Support;

namespace FuneralCRM.Tests.Security;

public class SecurityTests
{
    /// <summary>
    /// Wall clock for the PIN lock; tests move Now forward by hand.
    /// </summary>
    private sealed class Clock : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = new(2026, 12, 1, 9, 0, 0, TimeSpan.Zero);
        public override DateTimeOffset GetUtcNow() => Now;
    }

    /// <summary>
    /// Elapsed-time clock for the admin gate. It starts at 1000 ms and the test advances it.
    /// </summary>
    private sealed class ManualMonotonicClock : IMonotonicClock
    {
        public long ElapsedMilliseconds { get; set; } = 1_000;
    }

    /// <summary>
    /// The PIN is kept in pin.v1 through the fixture's protector and hashed with PBKDF2. The clock
    /// is optional.
    /// </summary>
    private static AppLockCoordinator Lock(FirebaseFixture f, TimeProvider? clock = null) =>
        new(new ProtectedPinStore(f.Folder["pin.v1"], f.Protector), new Pbkdf2PinHasher(), clock);

    [Fact]
    public async Task Pin_is_set_locks_at_start_and_when_idle_unlocks_and_is_removed()
    {
        using var f = new FirebaseFixture();
        var clock = new Clock();
        var pin = Lock(f, clock);

        // A confirmation that does not match the PIN is refused.
        Assert.False((await pin.SetAsync("1234", "1243")).Success);
        Assert.True((await pin.SetAsync("1234", "1234")).Success);
        // A separate coordinator reading the same file starts locked, because a PIN is set.
        Assert.True((await Lock(f).StartAsync()).Locked);

        await pin.StartAsync();
        Assert.True((await pin.VerifyAsync("1234")).Success);
        // 14 idle minutes do not lock, but the 15th minute does.
        clock.Now += TimeSpan.FromMinutes(14);
        Assert.False(await pin.LockIfIdleAsync());
        clock.Now += TimeSpan.FromMinutes(1);
        Assert.True(await pin.LockIfIdleAsync());
        Assert.True((await pin.StateAsync()).Locked);

        // Removing the PIN requires the current PIN.
        Assert.False((await pin.RemoveAsync("0000")).Success);
        Assert.True((await pin.RemoveAsync("1234")).Success);
        Assert.False((await pin.StateAsync()).IsSet);
    }

    [Fact]
    public async Task Wrong_pins_use_up_the_tries_and_the_last_one_forces_a_logout()
    {
        using var f = new FirebaseFixture();
        var pin = Lock(f);
        await pin.SetAsync("1234", "1234");
        var forced = 0;
        pin.ForcedLogout += (_, _) => forced++;

        var first = await pin.VerifyAsync("9999");
        // Attempts counts the tries left, so one wrong PIN leaves MaxAttempts - 1.
        Assert.Equal(PinRules.MaxAttempts - 1, first.State.Attempts);
        // A right PIN gives all the tries back.
        await pin.VerifyAsync("1234");
        // MaxAttempts - 1 wrong tries after the reset leave exactly one try.
        for (var i = 0; i < PinRules.MaxAttempts - 1; i++) await pin.VerifyAsync("9999");
        Assert.Equal(0, forced);
        Assert.Equal(1, (await pin.StateAsync()).Attempts);
        // The final wrong try raises ForcedLogout once, clears the PIN and deletes its file.
        var last = await pin.VerifyAsync("9999");

        Assert.Equal(1, forced);
        Assert.False(last.State.IsSet);
        Assert.False(File.Exists(f.Folder["pin.v1"]));
    }

    /// <summary>
    /// The gate calls a Firebase function in europe-west3 for the fixture's project.
    /// </summary>
    private static AdminGateCoordinator Gate(FirebaseFixture f, IMonotonicClock clock) =>
        new(new FirebaseAdminGateVerifier(f.Http, FirebaseFunctionsOptions.FromEnvironment(FirebaseFixture.ProjectId, "europe-west3")), clock);

    [Fact]
    public async Task The_admin_gate_opens_with_the_password_for_the_granted_window()
    {
        using var f = new FirebaseFixture();
        var clock = new ManualMonotonicClock();
        var gate = Gate(f, clock);
        // The fake function returns success with a 10-minute window only for the password right.
        // Any other password gets success false, still with status 200.
        f.Server.On("POST", "/verifyAdminGatePassword", request =>
            request.Json.GetProperty("data").GetProperty("password").GetString() == "right"
                ? (200, new { result = new { success = true, unlockDurationMinutes = 10 } })
                : (200, new { result = new { success = false } }));

        var wrong = await gate.UnlockAsync(f.Session(), "wrong");
        // A refused password is reported as WrongPassword with its message, not as a transport
        // failure.
        Assert.Equal((false, AdminGateFailure.WrongPassword, "Неверный пароль"), (wrong.Opened, wrong.Failure, wrong.Message));

        Assert.True((await gate.UnlockAsync(f.Session(), "right")).Opened);
        // The call carries the session's ID token as a bearer token.
        Assert.Equal("Bearer id-token", f.Server.Requests.Last().Authorization);
        // The open gate applies only to the admin role.
        Assert.True(gate.IsOpen(UserRole.Admin));
        Assert.False(gate.IsOpen(UserRole.Manager));
        Assert.Equal(TimeSpan.FromMinutes(10), gate.Remaining);
        // Advancing by exactly the 10-minute window closes the gate, so the gate stays open only
        // while less time than that has passed.
        clock.ElapsedMilliseconds += 10 * 60_000;
        Assert.False(gate.IsOpen(UserRole.Admin));

        await gate.UnlockAsync(f.Session(), "right");
        // Locking early closes the gate, and Remaining becomes null rather than zero.
        gate.Lock("closed by user");
        Assert.Null(gate.Remaining);
    }

    [Fact]
    public async Task The_admin_gate_reports_an_unreachable_or_refusing_server()
    {
        using var f = new FirebaseFixture();
        var gate = Gate(f, new ManualMonotonicClock());
        // An HTTP 400 with FAILED_PRECONDITION maps to NotConfigured, and an unreachable server
        // maps to Offline.
        f.Server.On("POST", "/verifyAdminGatePassword", new { error = new { status = "FAILED_PRECONDITION" } }, 400);
        Assert.Equal(AdminGateFailure.NotConfigured, (await gate.UnlockAsync(f.Session(), "x")).Failure);
        f.Server.Offline = true;
        Assert.Equal(AdminGateFailure.Offline, (await gate.UnlockAsync(f.Session(), "x")).Failure);
    }

    /// <summary>
    /// Rights coordinator over the staff directory, its JSON store, and the grants reader and
    /// writer.
    /// </summary>
    private static AccessRightsCoordinator Rights(FirebaseFixture f) => new(
        new FirestoreStaffDirectorySource(f.Http, f.Options),
        new JsonStaffStore(f.Folder["staff"]),
        new FirestorePermissionGrantsSource(f.Http, f.Options),
        new FirestorePermissionGrantsWriter(f.Http, f.Options));

    /// <summary>
    /// Three members with different roles, a phone grant for the employee, and a finance grant for
    /// a uid that belongs to no member.
    /// </summary>
    private static void Staff(FirebaseFixture f) => f.Server
        .On("GET", FirebaseFixture.TenantDocuments + "/members", new
        {
            documents = new[]
            {
                FirebaseFixture.Doc("members/u-emp", new Dictionary<string, object?> { ["name"] = "Борис", ["role"] = "employee" }),
                FirebaseFixture.Doc("members/u-work", new Dictionary<string, object?> { ["name"] = "Вера", ["role"] = "worker" }),
                FirebaseFixture.Doc("members/" + FirebaseFixture.UserId, new Dictionary<string, object?> { ["name"] = "Анна", ["role"] = "admin" }),
            },
        })
        .On("GET", FirebaseFixture.TenantDocuments + "/phone_permissions", new
        {
            documents = new[] { FirebaseFixture.Doc("phone_permissions/u-emp", new Dictionary<string, object?> { ["canSeeClientPhone"] = true }) },
        })
        .On("GET", FirebaseFixture.TenantDocuments + "/financial_permissions", new
        {
            documents = new[] { FirebaseFixture.Doc("financial_permissions/u-gone", new Dictionary<string, object?> { ["canSeeFinancials"] = true }) },
        });

    [Fact]
    public async Task Access_rights_show_staff_and_grants_and_change_one_grant()
    {
        using var f = new FirebaseFixture();
        var session = f.SignedIn();
        Staff(f);
        f.Server.On("POST", FirebaseFixture.Documents + ":commit", new { writeResults = Array.Empty<object>() });

        var view = await Rights(f).LoadAsync(session);

        // Only the employee is offered for phone access and only the worker for finance; the admin
        // appears in neither list.
        Assert.Equal(["u-emp"], view.PhoneCandidates.Select(member => member.Uid));
        Assert.Equal(["u-work"], view.FinanceCandidates.Select(member => member.Uid));
        Assert.Contains("u-emp", view.PhoneGranted);
        // A grant whose uid matches no member is reported as an orphan.
        Assert.Equal(["u-gone"], view.OrphanGrants);
        Assert.False(view.FromCache || view.GrantsUnknown);

        Assert.True((await Rights(f).SetFinanceAsync(session, "u-work", true)).Success);
        Assert.True((await Rights(f).SetPhoneAsync(session, "u-emp", false)).Success);
        // Takes the first write of each commit, in call order. Granting is an update that sets the
        // flag true, and revoking deletes the document.
        var commits = f.Server.To("POST", ":commit").Select(request => request.Json.GetProperty("writes")[0]).ToArray();
        Assert.EndsWith("/tenants/tenant-1/financial_permissions/u-work", commits[0].GetProperty("update").GetProperty("name").GetString());
        Assert.True(commits[0].GetProperty("update").GetProperty("fields").GetProperty("canSeeFinancials").GetProperty("booleanValue").GetBoolean());
        Assert.EndsWith("/tenants/tenant-1/phone_permissions/u-emp", commits[1].GetProperty("delete").GetString());
    }

    [Fact]
    public async Task Access_rights_fall_back_to_the_kept_staff_and_mark_grants_unknown_offline()
    {
        using var f = new FirebaseFixture();
        var session = f.SignedIn();
        Staff(f);
        // One online load first, so the staff list is kept in the JSON store.
        await Rights(f).LoadAsync(session);
        f.Server.Offline = true;

        var view = await Rights(f).LoadAsync(session);
        // Offline, the staff comes from the store, the grants are marked unknown and an error
        // message is set.
        Assert.True(view.FromCache && view.GrantsUnknown);
        Assert.NotNull(view.ErrorMessage);
        Assert.Equal(["u-emp"], view.PhoneCandidates.Select(member => member.Uid));
        // A change attempted offline fails and is reported with StateUnknown.
        var change = await Rights(f).SetPhoneAsync(session, "u-emp", false);
        Assert.True(!change.Success && change.StateUnknown);
    }

    [Fact]
    public async Task Own_grants_are_kept_for_offline_use_but_a_refusal_grants_nothing()
    {
        using var f = new FirebaseFixture();
        var session = f.SignedIn();
        // Grants provider that keeps its copy in grants.v1 through the fixture's protector.
        var provider = new PermissionGrantsProvider(new FirestorePermissionGrantsSource(f.Http, f.Options),
            new ProtectedGrantsStore(f.Folder["grants.v1"], f.Protector));
        f.Server.On("GET", FirebaseFixture.TenantDocuments + "/phone_permissions/" + FirebaseFixture.UserId,
            FirebaseFixture.Doc("phone_permissions/" + FirebaseFixture.UserId, new Dictionary<string, object?> { ["canSeeClientPhone"] = true }));
        // A 404 for the finance document does not stop the phone grant from being returned.
        f.Server.On("GET", FirebaseFixture.TenantDocuments + "/financial_permissions/" + FirebaseFixture.UserId, new { error = new { status = "NOT_FOUND" } }, 404);

        Assert.True((await provider.CurrentAsync(session)).CanSeeClientPhone);
        f.Server.Offline = true;
        // Offline, the kept copy still gives the phone grant.
        Assert.True((await provider.CurrentAsync(session)).CanSeeClientPhone);
        f.Server.Offline = false;
        // A 403 is handled differently from being offline: the provider returns None instead of
        // the kept grants.
        f.Server.On("GET", FirebaseFixture.TenantDocuments + "/phone_permissions/" + FirebaseFixture.UserId, new { error = new { status = "PERMISSION_DENIED" } }, 403);
        Assert.Equal(PermissionGrants.None, await provider.CurrentAsync(session));
    }

    [Fact]
    public async Task A_newer_release_is_offered_and_its_installer_checked_against_the_published_hash()
    {
        using var f = new FirebaseFixture();
        var installer = "MZ installer bytes"u8.ToArray();
        // Upper-case hex SHA-256 of the installer bytes, which the release entry publishes.
        var sha = Convert.ToHexString(SHA256.HashData(installer));
        f.Server.On("GET", "/api/updates/windows", new { available = true, version = "1.5.0", build = 12, fileName = "FuneralCRM-1.5.0.msix", sha256 = sha, sizeBytes = installer.Length });
        // Served as Latin-1 text so that each byte maps to one character and the saved file
        // matches byte for byte.
        f.Server.On("GET", "/api/updates/file/FuneralCRM-1.5.0.msix", System.Text.Encoding.Latin1.GetString(installer));
        var updates = new AppUpdateCoordinator(new VpsAppReleaseSource(f.Http, () => "https://updates.test/"));

        // A release with the same version and build is not offered.
        Assert.False((await updates.CheckAsync(f.Session(), "1.5.0", 12)).Available);
        // An older version with a higher build number is still offered, so the version is compared
        // before the build.
        var check = await updates.CheckAsync(f.Session(), "1.4.9", 40);
        Assert.True(check.Available);

        var download = await updates.DownloadAsync(f.Session(), check.Release!, f.Folder["updates"], null);
        Assert.True(download.Success);
        Assert.Equal(installer, File.ReadAllBytes(download.InstallerPath!));

        // A hash that does not match the bytes makes the download fail, and no installer file is
        // left behind.
        var tampered = await updates.DownloadAsync(f.Session(), check.Release! with { Sha256 = new string('0', 64) }, f.Folder["updates"], null);
        Assert.False(tampered.Success);
        Assert.False(File.Exists(f.Folder["updates/FuneralCRM-1.5.0.msix"]));
    }
}
