/*
 * Decides which staff can be offered client-phone or finance access, and which granted UIDs match
 * no visible staff member. Both candidate lists filter by role and active flag, then go through
 * Sorted, which returns an array ordered by display name ignoring case. Phone candidates also
 * leave out the caller's own UID. OrphanGrants compares cleaned grant UIDs with the visible staff
 * UIDs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FuneralCRM.Domain.Staff;

namespace FuneralCRM.Domain.Security;

public static class AccessRightsRules
{
    public static IReadOnlyList<StaffMember> PhoneCandidates(IEnumerable<StaffMember> staff, string? selfUid)
    {
        ArgumentNullException.ThrowIfNull(staff);
        // A null UID becomes empty and padding is trimmed; the match is ordinal, so a UID
        // differing only in case is not excluded.
        var self = selfUid?.Trim() ?? string.Empty;
        return Sorted(staff
            .Where(member => member.Role == UserRole.Employee)
            .Where(member => member.IsActive)
            .Where(member => !string.Equals(member.Uid, self, StringComparison.Ordinal)));
    }

    /// <summary>
    /// Only the Worker role qualifies here, and no self-exclusion applies.
    /// </summary>
    public static IReadOnlyList<StaffMember> FinanceCandidates(IEnumerable<StaffMember> staff)
    {
        ArgumentNullException.ThrowIfNull(staff);
        return Sorted(staff
            .Where(member => member.Role == UserRole.Worker)
            .Where(member => member.IsActive));
    }

    public static IReadOnlyList<string> OrphanGrants(
        IEnumerable<string> grantedUids,
        IEnumerable<StaffMember> visible)
    {
        ArgumentNullException.ThrowIfNull(grantedUids);
        ArgumentNullException.ThrowIfNull(visible);
        var known = visible.Select(member => member.Uid).ToHashSet(StringComparer.Ordinal);
        // Example: grants [" a1 ", "a1", "B2", " "] with visible staff "a1" gives ["B2"]. Blank
        // entries are dropped and the rest trimmed before the lookup, so padded duplicates
        // collapse.
        return grantedUids
            .Where(uid => !string.IsNullOrWhiteSpace(uid))
            .Select(uid => uid.Trim())
            .Where(uid => !known.Contains(uid))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(uid => uid, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>Сортировка по ФИО без учёта регистра.</summary>
    private static IReadOnlyList<StaffMember> Sorted(IEnumerable<StaffMember> members) =>
        members.OrderBy(member => member.DisplayName, StringComparer.OrdinalIgnoreCase).ToArray();
}
