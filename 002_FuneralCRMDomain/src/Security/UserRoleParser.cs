/*
 * Maps role text, trimmed and case-insensitive, to UserRole. OWNER counts as Admin, AGENT as
 * Employee, and anything else or null is Unknown.
 */
using System;

namespace FuneralCRM.Domain.Security;

public static class UserRoleParser
{
    public static UserRole Parse(string? rawRole) => rawRole?.Trim().ToUpperInvariant() switch
    {
        "ADMIN" or "OWNER" => UserRole.Admin,
        "MANAGER" => UserRole.Manager,
        "EMPLOYEE" or "AGENT" => UserRole.Employee,
        "WORKER" => UserRole.Worker,
        _ => UserRole.Unknown,
    };
}
