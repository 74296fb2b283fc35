/*
 * Composes the Firebase-side services tests need over one temporary folder and one test server.
 * Each service gets its own file or subfolder, and all of them share one HTTP client. Session
 * builds a ready-made session for tenant-1, and SignedIn also loads it into the tenant context.
 * Doc and Value turn plain dictionaries into Firestore REST documents, so stub answers have the
 * shape the real sources parse.
 */
using System.Globalization;
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Cart;
using FuneralCRM.Application.Outbox;
using FuneralCRM.Domain.Security;
using FuneralCRM.Infrastructure.Authentication;
using FuneralCRM.Persistence;
using FuneralCRM.Persistence.Authentication;
using FuneralCRM.Persistence.Cart;
using FuneralCRM.Persistence.Outbox;

namespace FuneralCRM.Tests.Support;

/// <summary>
/// The Firebase-session side as App composes it: the app-data folder, the protected session store,
/// the outbox, the cart, the tenant context and data guard, over one test server.
/// </summary>
public sealed class FirebaseFixture : IDisposable
{
    public const string ProjectId = "proj";
    public const string UserId = "uid-1";
    public const string TenantId = "tenant-1";
    /// <summary>
    /// The Firestore REST documents root for project proj; TenantDocuments is the root of
    /// tenant-1's subcollections.
    /// </summary>
    public const string Documents = "/v1/projects/proj/databases/(default)/documents";
    public const string TenantDocuments = Documents + "/tenants/" + TenantId;

    public TempFolder Folder { get; } = new();
    public TestServer Server { get; } = new();
    public TestProtector Protector { get; } = new();
    public HttpClient Http { get; }
    public TenantContext Tenant { get; } = new();
    public ProtectedFileAuthSessionStore Sessions { get; }
    public OutboxCoordinator Outbox { get; }
    public CartCoordinator Cart { get; }
    public SessionHost Host { get; } = new();
    public TenantDataGuard DataGuard { get; }
    public FirestoreProfileOptions Options { get; }

    public FirebaseFixture()
    {
        Http = new HttpClient(Server);
        Sessions = new ProtectedFileAuthSessionStore(Folder["auth-session.v1"], Protector);
        // The outbox store and the device id file share the outbox subfolder.
        Outbox = new OutboxCoordinator(new JsonOutboxStore(Folder["outbox"]), new FileDeviceIdentity(Path.Combine(Folder["outbox"], "device-id.txt")));
        Cart = new CartCoordinator(new JsonCartStore(Folder["cart"]));
        // The data guard keeps its tenant marker in data-tenant.v1 and purges under the whole
        // temporary folder.
        DataGuard = new TenantDataGuard(new FileTenantDataMarkerStore(Folder["data-tenant.v1"]), new LocalTenantDataPurge(Folder.Path));
        Options = new FirestoreProfileOptions(ProjectId, Tenant);
    }

    /// <summary>
    /// A fixed session for tenant-1, with tokens id-token and refresh-token, that expires one hour
    /// after the call.
    /// </summary>
    public AuthSession Session(UserRole role = UserRole.Admin) => new(
        UserId, "user@example.org", "id-token", "refresh-token", role, "Анна", "+375291234567", true,
        DateTimeOffset.UtcNow.AddHours(1), TenantId, "Ритуал", "190000001", ["canSeeClientPhone"], "active");

    /// <summary>Signs the tenant context in, as a sign-in or a restore does.</summary>
    public AuthSession SignedIn(UserRole role = UserRole.Admin)
    {
        var session = Session(role);
        // Only the tenant context is set; the session store and the host are left untouched.
        Tenant.Set(TenantId, session.TenantName, session.Unp, session.Perms, session.SubscriptionStatus);
        return session;
    }

    /// <summary>A Firestore REST document with typed values.</summary>
    public static object Doc(string path, IReadOnlyDictionary<string, object?> fields) => new
    {
        name = "projects/proj/databases/(default)/documents/" + path,
        fields = fields.ToDictionary(pair => pair.Key, pair => Value(pair.Value)),
    };

    /// <summary>
    /// Maps a value to a Firestore typed value. Null becomes nullValue, bool becomes booleanValue,
    /// and int or long becomes integerValue written as an invariant-culture string. A string[]
    /// becomes an arrayValue of stringValues, and any other value becomes stringValue via ToString.
    /// For example, 40L becomes integerValue "40".
    /// </summary>
    private static object Value(object? value) => value switch
    {
        null => new { nullValue = (string?)null },
        bool flag => new { booleanValue = flag },
        int or long => new { integerValue = Convert.ToString(value, CultureInfo.InvariantCulture) },
        string[] list => new { arrayValue = new { values = list.Select(item => new { stringValue = item }).ToArray() } },
        _ => (object)new { stringValue = value.ToString() },
    };

    public void Dispose() => Folder.Dispose();
}
