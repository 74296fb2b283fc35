/*
 * Central role checks for the CRM. A fixed table maps each Permission to the roles allowed to use
 * it. Separate checks decide whether a role sees client phones and financial figures, and for
 * lower roles the answer depends on per-user grants. Phone visibility can come from a
 * PermissionGrants flag or from a list of permission strings, and the three-argument overload
 * accepts either source.
 */
namespace FuneralCRM.Domain.Security;

public static class AccessPolicy
{
    public const string HiddenPlaceholder = "Скрыт";
    public const string SeeClientPhonePerm = "canSeeClientPhone";

    /// <summary>
    /// Permissions without a case fall to false. OrdersRead is the only permission a Worker gets;
    /// every role except Unknown has it.
    /// </summary>
    public static bool Allows(UserRole role, Permission permission) => permission switch
    {
        Permission.EditCatalog => role is UserRole.Admin or UserRole.Manager,
        Permission.EditSizeGroups => role is UserRole.Admin,
        Permission.ConfirmOrder => role is UserRole.Admin or UserRole.Manager or UserRole.Employee,
        Permission.CompleteOrder => role is UserRole.Admin or UserRole.Manager,
        Permission.UseCart => role is UserRole.Admin or UserRole.Manager or UserRole.Employee,
        Permission.DeleteOrder => role is UserRole.Admin,
        Permission.AddPayment => role is UserRole.Admin or UserRole.Manager or UserRole.Employee,
        Permission.DeletePayment => role is UserRole.Admin or UserRole.Manager,
        Permission.EditStock => role is UserRole.Admin,
        Permission.AddTask => role is UserRole.Admin or UserRole.Manager or UserRole.Employee,
        Permission.OrdersRead => role is not UserRole.Unknown,
        _ => false,
    };

    public static bool CanSeePhone(UserRole role, PermissionGrants grants)
    {
        // Throws on null grants even for Admin or Manager, whose answer does not depend on them.
        ArgumentNullException.ThrowIfNull(grants);
        return role switch
        {
            UserRole.Admin or UserRole.Manager => true,
            UserRole.Employee => grants.CanSeeClientPhone,
            _ => false,
        };
    }

    /// <summary>
    /// The match is ordinal, so the string must equal canSeeClientPhone exactly, case included, and
    /// a null list grants nothing. A Worker can pass here, although the grants-based overload
    /// always denies a Worker.
    /// </summary>
    public static bool CanSeeClientPhones(UserRole role, IEnumerable<string>? perms) => role switch
    {
        UserRole.Admin or UserRole.Manager => true,
        _ => perms is not null && perms.Contains(SeeClientPhonePerm, StringComparer.Ordinal),
    };

    public static bool CanSeePhone(UserRole role, PermissionGrants grants, IEnumerable<string>? perms)
        => CanSeePhone(role, grants) || CanSeeClientPhones(role, perms);

    public static bool CanSeeFinancials(UserRole role, PermissionGrants grants)
    {
        ArgumentNullException.ThrowIfNull(grants);
        // A Worker sees financials only with the grant; Unknown never does.
        return role switch
        {
            UserRole.Admin or UserRole.Manager or UserRole.Employee => true,
            UserRole.Worker => grants.CanSeeFinancials,
            _ => false,
        };
    }
}
