using FuneralCRM.Application.Authentication;

namespace FuneralCRM.Infrastructure.Firestore;

/// <summary>
/// Typed two-level tenant paths: tenant documents live at
/// projects/{project}/databases/(default)/documents/tenants/{tenantId}/{collection}/{documentId};
/// users, app_config and subscriptions remain global roots. No-tenant access uses the deliberate
/// _no_tenant_ placeholder, failing items rather than silently redirecting to a real tenant.
/// Reads use server-side documents:runQuery; writes use commit.
/// </summary>
public sealed class FirestoreTenantPaths
{
    /// <summary>
    /// Used in paths when no tenant is set, so requests address a tenant segment that is not any
    /// real tenant's id.
    /// </summary>
    public const string NoTenantPlaceholder = "_no_tenant_";
    public const string TenantsCollection = "tenants";
    public const string MembersCollection = "members";

    /// Exact collections that must stay at the root (users, app config, private billing/audit and the pre-session invite
    /// collection). Everything else is scoped under /tenants/{tenantId}/ for strict tenant isolation.
    public static readonly IReadOnlySet<string> GlobalCollections = new HashSet<string>(StringComparer.Ordinal)
        { "users", "app_config", "tenants", "tenant_lookup", "subscriptions", "plans",
          "billing_payments", "billing_payment_events", "billing_payment_events", "admin_audit", "invite_codes" };

    private readonly string _projectId;
    /// <summary>
    /// Stored as a delegate so each path is built from the tenant id current at call time, not at
    /// construction.
    /// </summary>
    private readonly Func<string?> _tenantId;

    /// <summary>
    /// Reads the context's TenantId on every access. If the context changes later, the paths follow
    /// it.
    /// </summary>
    public FirestoreTenantPaths(string projectId, TenantContext? tenant)
        : this(projectId, () => tenant?.TenantId)
    {
    }

    /// <summary>Use this when session-derived tenant must never be captured for a long-lived child scope.</summary>
    public FirestoreTenantPaths(string projectId, Func<string?> tenantId)
    {
        _projectId = projectId ?? throw new ArgumentNullException(nameof(projectId));
        _tenantId = tenantId ?? throw new ArgumentNullException(nameof(tenantId));
    }

    public string ProjectId => _projectId;
    public string? TenantId
    {
        get
        {
            var value = _tenantId();
            // Blank or whitespace ids count as no tenant. Other ids are trimmed before use in
            // paths.
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
    }
    public bool HasTenant => TenantId is not null;
    public string TenantIdOrPlaceholder => TenantId ?? NoTenantPlaceholder;

    public string DocumentsRoot =>
        $"{FirebaseEndpoints.FirestoreProjectsBase}/{Uri.EscapeDataString(_projectId)}/databases/(default)/documents";

    /// <summary>
    /// The tenant id is URL-escaped, so a value containing '/' stays one path segment.
    /// </summary>
    public string TenantRoot => $"{DocumentsRoot}/{TenantsCollection}/{Uri.EscapeDataString(TenantIdOrPlaceholder)}";

    public string CommitUrl => $"{DocumentsRoot}:commit";

    public static bool IsGlobal(string collection)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(collection);
        return GlobalCollections.Contains(collection);
    }

    /// <summary>
    /// Routing depends only on the collection name. Global collections ignore the current tenant
    /// entirely.
    /// </summary>
    public string CollectionUrl(string collection) => $"{Root(collection)}/{Uri.EscapeDataString(collection)}";

    public string DocumentUrl(string collection, string documentId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(documentId);
        return $"{CollectionUrl(collection)}/{Uri.EscapeDataString(documentId)}";
    }

    public string PathUrl(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // Leading, trailing and doubled slashes are removed. The first remaining segment decides
        // between global and tenant root.
        var segments = path.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length == 0) throw new ArgumentException("Path must contain a collection.", nameof(path));
        // Each segment is escaped separately, so the separating slashes are kept.
        return $"{Root(segments[0])}/{string.Join('/', segments.Select(Uri.EscapeDataString))}";
    }

    public string RunQueryUrl(string collection) => $"{Root(collection)}:runQuery";

    /// <summary>The fully qualified document name used by native commit/query request bodies.</summary>
    public string DocumentName(string collection, string documentId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(documentId);
        // The resource name used in request bodies is not URL-escaped, unlike the URLs above.
        var documents = $"projects/{_projectId}/databases/(default)/documents";
        return IsGlobal(collection)
            ? $"{documents}/{collection}/{documentId}"
            : $"{documents}/{TenantsCollection}/{TenantIdOrPlaceholder}/{collection}/{documentId}";
    }

    public string StorageObjectPath(string path)
    {
        // A leading slash is dropped so "/a/b" becomes tenants/{id}/a/b.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // Mirror the Firestore tenant convention for Storage object paths.
        return $"{TenantsCollection}/{TenantIdOrPlaceholder}/{path.TrimStart('/')}";
    }

    private string Root(string collection) => IsGlobal(collection) ? DocumentsRoot : TenantRoot;
}
