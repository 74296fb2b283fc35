using FuneralCRM.Domain.Security;

namespace FuneralCRM.Domain.Navigation;

public static class ShellNavigationPolicy
{
    /// <summary>
    /// Chooses only the first-level tabs. The settings management area remains a
    /// normal page reached from <see cref="ShellTab.Settings"/>.
    /// </summary>
    public static IReadOnlyList<ShellTab> GetVisibleTabs(
        UserRole role,
        bool hiddenAdminAccess = false)
    {
        // Home, Orders and Catalog are given to every role, including any role not named below.
        var tabs = new List<ShellTab> { ShellTab.Home, ShellTab.Orders, ShellTab.Catalog };

        if (role is UserRole.Employee or UserRole.Manager)
        {
            tabs.Add(ShellTab.Cart);
        }

        // Admin gets Outbox only with hiddenAdminAccess; for every other role except Employee that
        // flag has no effect.
        if (role == UserRole.Employee || (role == UserRole.Admin && hiddenAdminAccess))
        {
            tabs.Add(ShellTab.Outbox);
        }

        // A role outside these three gets no Settings tab and so cannot reach the settings menu
        // from the shell.
        if (role is UserRole.Admin or UserRole.Manager or UserRole.Employee)
        {
            tabs.Add(ShellTab.Settings);
        }

        return tabs;
    }
}
