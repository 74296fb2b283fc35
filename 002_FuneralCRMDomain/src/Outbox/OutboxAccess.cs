/*
 * Employees may always view and command the outbox; admins may only when the hidden admin flag is
 * set.
 */
using FuneralCRM.Domain.Security;

namespace FuneralCRM.Domain.Outbox;

public static class OutboxAccess
{
    public static bool CanView(UserRole role, bool hiddenAdminAccess) =>
        role == UserRole.Employee || (role == UserRole.Admin && hiddenAdminAccess);

    public static bool CanCommand(UserRole role, bool hiddenAdminAccess) =>
        CanView(role, hiddenAdminAccess);
}
