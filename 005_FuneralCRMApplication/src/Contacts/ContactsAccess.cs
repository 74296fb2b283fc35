using FuneralCRM.Application.Authentication;
using FuneralCRM.Domain.Security;

namespace FuneralCRM.Application.Contacts;

/// <summary>Whether a session may see clients' phone numbers: by its role, or by the organisation's permission.</summary>
public static class ContactsAccess
{
    public static bool CanSeePhones(AuthSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        return AccessPolicy.CanSeeClientPhones(session.Role, session.Perms);
    }
}
