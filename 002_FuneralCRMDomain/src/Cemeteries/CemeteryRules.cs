/*
 * Role checks and display formatting for cemeteries, used to decide who may open or create a
 * cemetery and how its name appears with its district.
 */
using FuneralCRM.Domain.Security;

namespace FuneralCRM.Domain.Cemeteries;

public static class CemeteryRules
{
    /// <summary>
    /// Only Admin may open a cemetery, while Admin and Manager may create one.
    /// </summary>
    public static bool CanOpen(UserRole role) => role == UserRole.Admin;
    public static bool CanCreate(UserRole role) => role is UserRole.Admin or UserRole.Manager;
    public static bool IsValid(string? name) => !string.IsNullOrWhiteSpace(name);

    /// <summary>
    /// Appends the trimmed district in parentheses, adding " район" unless it already ends with it
    /// (case-insensitive), e.g. name " North " with district "Central" gives "North (Central
    /// район)"; a null or blank district returns the trimmed name alone.
    /// </summary>
    public static string WithDistrict(CemeteryRecord cemetery)
    {
        ArgumentNullException.ThrowIfNull(cemetery);
        var name = cemetery.Name.Trim();
        var district = cemetery.District?.Trim();
        if (string.IsNullOrEmpty(district)) return name;
        var districtTitle = district.EndsWith("район", StringComparison.OrdinalIgnoreCase) ? district : district + " район";
        return name + " (" + districtTitle + ")";
    }
}
