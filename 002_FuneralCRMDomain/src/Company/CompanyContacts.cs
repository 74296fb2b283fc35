using System.Linq;
using FuneralCRM.Domain.Security;

namespace FuneralCRM.Domain.Company;

/// <summary>
/// Shared company contact details.
/// </summary>
public sealed record CompanyContacts(
    string CompanyName,
    IReadOnlyList<string> Phones,
    string? Address = null,
    bool CardEnabled = true);

public static class CompanyContactsRules
{
    /// <summary>
    /// Default company name.
    /// </summary>
    public const string DefaultName = "Городская Ритуальная Служба";

    /// <summary>
    /// Only administrators may edit the shared company details.
    /// </summary>
    public static bool CanEdit(UserRole role) => role == UserRole.Admin;

    /// <summary>
    /// Requires a name and at least one non-blank phone; returns the error
    /// message or null.
    /// </summary>
    public static string? Validate(CompanyContacts contacts)
    {
        ArgumentNullException.ThrowIfNull(contacts);
        if (string.IsNullOrWhiteSpace(contacts.CompanyName))
        {
            return "Укажите название компании.";
        }

        // Phones of only whitespace do not count, so [" ", ""] fails validation.
        if (!contacts.Phones.Any(phone => !string.IsNullOrWhiteSpace(phone)))
        {
            return "Укажите хотя бы один телефон.";
        }

        return null;
    }

    /// <summary>
    /// Trims the phones and drops empty ones; formatting is otherwise kept.
    /// </summary>
    public static IReadOnlyList<string> CleanPhones(IEnumerable<string?> phones)
    {
        var kept = new List<string>();
        // Order and duplicates are kept; only null, empty and whitespace-only entries are removed.
        kept.AddRange(phones
            .Select(phone => phone?.Trim())
            .Where(phone => !string.IsNullOrEmpty(phone))
            .Select(phone => phone!));
        return kept.AsReadOnly();
    }
}
