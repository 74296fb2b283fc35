/*
 * Describes a staff member and derives UI values from a staff list. It works out who may be
 * assigned, gives Russian role titles, and picks the name shown for a uid or for a profile with
 * missing fields.
 */
using FuneralCRM.Domain.Security;

namespace FuneralCRM.Domain.Staff;

public sealed record StaffMember(
    string Uid,
    string DisplayName,
    string? Email,
    UserRole Role,
    bool IsActive);

public static class StaffDirectory
{
    public const string Unassigned = "Не назначен";
    public const string NoName = "Без имени";

    /// <summary>
    /// Keeps only active members with a known role other than Worker. OrderBy is stable, so equal
    /// names keep their input order. The result is a fresh array.
    /// </summary>
    public static IReadOnlyList<StaffMember> Assignable(IEnumerable<StaffMember> staff)
        => staff
            .Where(member => member.Role is not UserRole.Unknown)
            .Where(member => member.IsActive)
            .Where(member => member.Role != UserRole.Worker)
            .OrderBy(member => member.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    public static string RoleTitle(UserRole role) => role switch
    {
        UserRole.Admin => "Администратор",
        UserRole.Manager => "Менеджер",
        UserRole.Employee => "Агент",
        UserRole.Worker => "Работник",
        _ => string.Empty,
    };

    public static string? NameFor(IEnumerable<StaffMember> staff, string? uid)
    {
        if (string.IsNullOrWhiteSpace(uid)) return null;
        // Trims the requested uid but compares it ordinally with the stored uids as they are.
        // Returns null when the uid is blank or matches no member.
        return staff.FirstOrDefault(member => string.Equals(member.Uid, uid.Trim(), StringComparison.Ordinal))
            ?.DisplayName;
    }


    /// <summary>
    /// Example: name "  " and email " a@b " yield "a@b"; when both are blank, NoName is returned.
    /// </summary>
    public static string DisplayNameOf(string? name, string? email)
    {
        if (!string.IsNullOrWhiteSpace(name)) return name.Trim();
        if (!string.IsNullOrWhiteSpace(email)) return email.Trim();
        return NoName;
    }
}
