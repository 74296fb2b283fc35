namespace FuneralCRM.Application.Authentication;

/// <summary>
/// Resolves which tenant a Firebase account belongs to, and whether that
/// tenant's service is active.
/// </summary>
/// <remarks>
/// <para>
/// The call is made anonymously and the account is identified by the Firebase
/// ID token travelling in the REQUEST BODY, not a header — that is how the
/// server verified it, and it is why this is a port rather than an adapter
/// method taking arbitrary strings that some call site could pass in the wrong
/// slot.
/// </para>
/// <para>
/// The connection URL comes from <see cref="CrmEnvironment" />. Every value in
/// it is present in the binary's own configuration and none is a secret.
/// </para>
/// </remarks>
public interface ITenantLoginService
{
    /// <summary>
    /// unp identifies the tenant being asked about. idToken is the Firebase ID token, and it goes
    /// in the request body, not a header.
    /// </summary>
    Task<TenantLoginResult> ResolveAsync(string unp, string idToken, CancellationToken cancellationToken);
}

/// <summary>
/// The server's gRPC status names from the login endpoint, so the classifier
/// reads the success flag rather than the transport status.
/// </summary>
public static class TenantLoginStatus
{
    /// <summary>
    /// These are matched as exact strings against the server's status names, so the spelling must
    /// follow the server's.
    /// </summary>
    public const string PermissionDenied = "PERMISSION_DENIED";
    public const string NotFound = "NOT_FOUND";
    public const string FailedPrecondition = "FAILED_PRECONDITION";
    public const string Unauthenticated = "UNAUTHENTICATED";
    public const string InvalidArgument = "INVALID_ARGUMENT";
    public const string Unavailable = "UNAVAILABLE";
    public const string Internal = "INTERNAL";
    /// <summary>
    /// Covers any status the server returns that is not one of the names above.
    /// </summary>
    public const string Unknown = "UNKNOWN";
}
