using FuneralCRM.Application.Authentication;
using FuneralCRM.Domain.Contacts;

namespace FuneralCRM.Application.Contacts;

/// <summary>
/// One building read of a subject's five contact methods, taken the way the
/// console takes it — one request per method, because that proxy takes one.
/// Phones arrive normalized to their building's canonical digit form, so equal
/// numbers carry one identity. A method a login may not read is OMITTED, and
/// when none is permitted the card is empty - with its type knowable, because the
/// subject the caller holds is; the proxy rejects a subject it cannot find, so
/// an unknown type cannot be assumed.
/// </summary>
public interface IContactsSource
{
    /// <summary>
    /// Answers per session, because a method the login may not read is omitted rather than failed.
    /// </summary>
    bool CanSeePhones(AuthSession session);

    /// <summary>
    /// Sends one request per contact method. Any method the login may not read is left out of the
    /// card.
    /// </summary>
    Task<ContactCard> ReadAsync(AuthSession session, string subjectType, string subjectId, CancellationToken cancellationToken);

    /// <summary>Several cards of one type in one pass - the subject's type is assumed, not probed.</summary>
    Task<IReadOnlyDictionary<string, ContactCard>> ReadManyAsync(
        AuthSession session, string subjectType, IReadOnlyCollection<string> subjectIds, CancellationToken cancellationToken);
}
