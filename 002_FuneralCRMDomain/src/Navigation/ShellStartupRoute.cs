namespace FuneralCRM.Domain.Navigation;

/// <summary>
/// Development entry point for the navigation harness.
///
/// Setting <see cref="EnvironmentVariable"/> to a whole first-level tab label makes the shell
/// select that tab once, after the visibility filter has run.
/// </summary>
public static class ShellStartupRoute
{
    /// <summary>
    /// Read by the shell at start-up; an empty or unknown value leaves the default tab selected.
    /// </summary>
    public const string EnvironmentVariable = "FUNERALCRM_UI_ROUTE";

    /// <summary>
    /// Name of the variable that carries the integrity gate password for automated runs.
    /// </summary>
    public const string GatePasswordVariable = "FUNERALCRM_GATE_PASSWORD";

    /// <summary>
    /// Maps a requested deep route onto one the caller wants opened, or <c>null</c> for none.
    /// </summary>
    public static ShellDeepRoute? ResolveDeep(string? route)
    {
        // A null, empty or all-blank value means no route was requested and returns null.
        if (string.IsNullOrWhiteSpace(route))
        {
            return null;
        }

        var trimmed = route.Trim();
        // Rejects numeric input such as "2", which Enum.TryParse would otherwise accept as a
        // member value.
        if (!char.IsLetter(trimmed[0]))
        {
            return null;
        }

        // Matching ignores case, so "settings" and "Settings" give the same route.
        return Enum.TryParse(trimmed, ignoreCase: true, out ShellDeepRoute deep) ? deep : null;
    }

    /// <summary>
    /// Maps a requested route onto a tab that is actually visible to the current account.
    /// Parameterised entirely on the visibility already computed by
    /// <see cref="ShellNavigationPolicy.GetVisibleTabs"/>, so this method can only select,
    /// never grant, a tab.
    /// </summary>
    public static ShellTab? Resolve(
        string? route,
        IReadOnlyList<ShellTab> visibleTabs)
    {
        // A null visibility list is a caller error and throws, unlike a null route, which just
        // returns null.
        ArgumentNullException.ThrowIfNull(visibleTabs);

        if (string.IsNullOrWhiteSpace(route))
        {
            return null;
        }

        var trimmed = route.Trim();

        // Enum parsing also accepts numbers, so anything that is not a tab name is rejected here.
        if (!char.IsLetter(trimmed[0]))
        {
            return null;
        }

        // A valid tab name that is not in visibleTabs still returns null, so a hidden tab is never
        // selected.
        return Enum.TryParse(trimmed, ignoreCase: true, out ShellTab tab)
            && visibleTabs.Contains(tab)
                ? tab
                : null;
    }
}
