/*
 * A tenant resolution error carrying a status string. A blank status is stored as "UNKNOWN",
 * though the default message keeps the raw value, giving "Tenant login failed: ." Three statuses
 * mean access denied.
 */
namespace FuneralCRM.Application.Authentication;

public sealed class TenantLoginException : Exception
{
    public TenantLoginException(string status, string? message = null, Exception? innerException = null)
        : base(message ?? $"Tenant login failed: {status}.", innerException)
    {
        Status = string.IsNullOrWhiteSpace(status) ? "UNKNOWN" : status;
    }

    public string Status { get; }

    public bool IsAccessDenied =>
        Status is "PERMISSION_DENIED" or "NOT_FOUND" or "UNAUTHENTICATED";

    public bool IsSubscriptionInactive => Status == "FAILED_PRECONDITION";
}
