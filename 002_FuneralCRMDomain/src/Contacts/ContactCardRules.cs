using System.Globalization;
using System.Linq;
using FuneralCRM.Domain.Security;

namespace FuneralCRM.Domain.Contacts;

/// <summary>
/// Rules for contact cards stored under the id `{subjectType}_{subjectId}`.
/// Phone numbers live on the cards and are kept out of the phone-isolated
/// collections.
/// </summary>
public static class ContactCardRules
{
    public const string ContactsCollection = "contacts";
    public const string PhoneMaskedField = "phoneMasked";
    public const string HasPhoneField = "hasPhone";

    /// <summary>
    /// Key names are compared case-insensitively, so "Phone" or "PHONENUMBER" are stripped as well
    /// as the listed spelling.
    /// </summary>
    public static readonly IReadOnlySet<string> ForbiddenPhoneKeys =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "phone", "clientPhone", "phone2", "altPhone", "altPhones",
            "mobilePhone", "phoneNumber", "contactPhone", "phoneLast9",
        };

    /// <summary>
    /// Collection names are compared ordinally, so "Clients" is not treated as phone-isolated.
    /// </summary>
    public static readonly IReadOnlySet<string> PhoneIsolatedCollections =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "clients", "orders", "order_requests", "order_contacts",
        };

    /// <summary>
    /// A null collection name counts as not isolated instead of throwing.
    /// </summary>
    public static bool IsPhoneIsolated(string collection) =>
        collection is not null && PhoneIsolatedCollections.Contains(collection);

    /// <summary>
    /// Card document id `{subjectType}_{subjectId}`.
    /// </summary>
    public static string DocId(string subjectType, string subjectId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(subjectType);
        ArgumentException.ThrowIfNullOrWhiteSpace(subjectId);
        // Neither part is escaped, so an underscore inside subjectType gives an id that cannot be
        // split back unambiguously; "order" and 42 give "order_42".
        return $"{subjectType}_{subjectId}";
    }

    /// <summary>
    /// Invariant culture keeps the id free of locale group separators, so 1234 is always "1234".
    /// </summary>
    public static string DocId(string subjectType, long subjectId) =>
        DocId(subjectType, subjectId.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// Copies the fields without any of the forbidden phone field names
    /// (matched case-insensitively).
    /// </summary>
    public static Dictionary<string, T> StripForbiddenPhoneKeys<T>(
        IReadOnlyDictionary<string, T> fields)
    {
        ArgumentNullException.ThrowIfNull(fields);
        // The copy uses ordinal keys even if the source dictionary ignored case.
        var cleaned = new Dictionary<string, T>(StringComparer.Ordinal);
        foreach (var (key, value) in fields)
        {
            if (!ForbiddenPhoneKeys.Contains(key)) cleaned[key] = value;
        }
        return cleaned;
    }

    /// <summary>
    /// Builds a card from a raw provider phone. A blank or masked raw phone
    /// gives no card. Alternatives are normalized and de-duplicated, minus the
    /// primary. Returns null when no usable number of either kind remains.
    /// </summary>
    public static ContactCard? FromRaw(
        string subjectType,
        string subjectId,
        string? rawPhone,
        IEnumerable<string?>? altPhones = null)
    {
        // A masked input such as an already hidden number must not become a card, since it cannot
        // be normalized back to a real number.
        if (string.IsNullOrWhiteSpace(rawPhone) || PhoneNormalizer.IsMask(rawPhone)) return null;

        var primary = PhoneNormalizer.ToE164(rawPhone);
        // Unparsable alternatives drop out as nulls, and any alternative equal to the normalized
        // primary is removed before de-duplication.
        var alternatives = (altPhones ?? [])
            .Select(PhoneNormalizer.ToE164)
            .OfType<string>()
            .Where(candidate => !string.Equals(candidate, primary, StringComparison.Ordinal))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        // A primary that fails to normalize still yields a card when some alternative survives;
        // the card then has a null Phone and HasPhone is false.
        if (primary is null && alternatives.Length == 0) return null;

        return new ContactCard(
            subjectType,
            subjectId,
            primary,
            PhoneNormalizer.PhoneKey(rawPhone),
            alternatives);
    }

    /// <summary>
    /// The masked value comes from the given masked field, then the legacy
    /// plain field, then the card. A reader allowed to see phones gets the
    /// card's number, then the legacy one, then the masked value; any other
    /// reader gets only the masked value.
    /// </summary>
    public static ResolvedPhone Resolve(
        bool canSeePhone,
        ContactCard? card,
        string? phoneMasked,
        bool? hasPhone,
        string? legacyPlainPhone = null)
    {
        // A legacy value that is itself a mask is ignored so it can never be shown as a real
        // number.
        var legacy = string.IsNullOrWhiteSpace(legacyPlainPhone) || PhoneNormalizer.IsMask(legacyPlainPhone)
            ? null
            : legacyPlainPhone!.Trim();
        var masked = !string.IsNullOrWhiteSpace(phoneMasked)
            ? phoneMasked.Trim()
            : legacy is not null
                ? PhoneNormalizer.Mask(PhoneNormalizer.ToE164(legacy) ?? legacy)
                : (card?.HasPhone == true ? card.PhoneMasked : null);

        // hasPhone true keeps the result even with no masked value, so the caller still learns a
        // phone exists.
        if (masked is null && hasPhone != true)
        {
            return ResolvedPhone.None;
        }

        if (!canSeePhone)
        {
            // Both fields carry the masked value, so a reader without permission never receives
            // the real number in Phone.
            return new ResolvedPhone(masked, masked);
        }

        // The card wins over legacy; when neither exists, Phone falls back to the masked value.
        return new ResolvedPhone(card?.Phone ?? legacy ?? masked, masked);
    }
}
