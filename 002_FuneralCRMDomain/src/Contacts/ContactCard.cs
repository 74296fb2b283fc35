using FuneralCRM.Domain.Security;

namespace FuneralCRM.Domain.Contacts;

/// <summary>
/// Contact card of one subject: `Phone` is the primary number, `AltPhones`
/// are the other usable ones.
/// </summary>
public sealed record ContactCard(
    string SubjectType,
    string SubjectId,
    string? Phone,
    string? PhoneKey,
    IReadOnlyList<string> AltPhones,
    bool Deleted = false)
{
    /// <summary>
    /// Throws when either part is blank, because DocId validates its arguments.
    /// </summary>
    public string DocId => ContactCardRules.DocId(SubjectType, SubjectId);

    /// <summary>
    /// An empty string counts as no phone, the same as null.
    /// </summary>
    public bool HasPhone => !string.IsNullOrEmpty(Phone);

    /// <summary>
    /// Masked form of the primary number.
    /// </summary>
    public string? PhoneMasked => PhoneNormalizer.Mask(Phone);
}
