/*
 * Converts the client's checkout draft into a stored OrderRecord, converts a stored order back
 * into a draft, and checks a draft before it is saved. ToRecord first clears the burial fields
 * when no burial place is needed. It then resolves the guide, hall and crematorium values and
 * turns epoch milliseconds into DateTimeOffset through Moment. FromOrder reverses this with
 * Millis. It rebuilds UrnBurial from a cremation order that has a cemetery, and PriestRequired
 * from a stored priest name. Validate collects readable messages instead of throwing, so one call
 * reports every problem at once.
 */
using FuneralCRM.Domain.Cart;
using FuneralCRM.Domain.Security;

namespace FuneralCRM.Domain.Orders;

/// <summary>
/// Maps an order draft from the client's checkout form to the stored order and back.
/// </summary>
public static class OrderDraftRules
{
    public const string Cremation = "CREMATION";
    public const string StatusNew = "NEW";

    /// <summary>
    /// When both guide fields are blank, the guide falls back to the formatted client name and
    /// trimmed client phone. If only one guide field is filled, the other becomes null and is not
    /// mixed with client data. In ToRecord this runs after ResolveBurialPlace, so a cremation
    /// without urn burial always gets the client as guide.
    /// </summary>
    public static (string GuideName, string GuidePhone) ResolveGuide(OrderDraft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        return string.IsNullOrWhiteSpace(draft.GuideName) && string.IsNullOrWhiteSpace(draft.GuidePhone)
            ? (CheckoutFormRules.FormatPersonName(draft.ClientName), Trimmed(draft.ClientPhone))
            : (Trimmed(draft.GuideName), Trimmed(draft.GuidePhone));
    }

    /// <summary>
    /// A null draft or order type compares false, and the match ignores case, so "cremation" counts
    /// too.
    /// </summary>
    public static bool IsCremation(OrderDraft draft) =>
        string.Equals(draft?.OrderType, Cremation, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True for every non-cremation type, including a null type, and for a cremation whose urn is
    /// buried.
    /// </summary>
    public static bool NeedsBurialPlace(OrderDraft draft) => !IsCremation(draft) || draft?.UrnBurial == true;

    /// <summary>
    /// Returns the same instance when a burial place is needed. Otherwise it returns a copy made
    /// with `with`, with grave and guide fields cleared, so stale values from the form are not
    /// stored.
    /// </summary>
    public static OrderDraft ResolveBurialPlace(OrderDraft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        return NeedsBurialPlace(draft) ? draft : draft with
        {
            Cemetery = null,
            GraveType = null,
            GravePlot = null,
            GraveRow = null,
            GravePlace = null,
            GraveLat = null,
            GraveLon = null,
            GuideName = null,
            GuidePhone = null
        };
    }

    /// <summary>
    /// When HallNeeded is false, a filled hall name or time is dropped.
    /// </summary>
    public static (string? Name, long? Time) ResolveHall(OrderDraft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        return draft.HallNeeded ? (Trimmed(draft.HallName), draft.HallTime) : (null, null);
    }

    /// <summary>
    /// Non-cremation orders get no crematorium times. With a hall booked, only the start is kept
    /// and the end becomes null.
    /// </summary>
    public static (long? Time, long? End) ResolveCrematorium(OrderDraft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        if (!IsCremation(draft))
            return (null, null);
        return draft.HallNeeded ? (draft.CrematoriumTime, default(long?)) : (draft.CrematoriumTime, draft.CrematoriumTimeEnd);
    }

    /// <summary>Coffin size applies to burials only; cremation has its own fields.</summary>
    public static string? ResolveCoffinSize(OrderDraft draft) =>
        IsCremation(draft) ? null : Trimmed(draft?.CoffinSizeText);

    /// <summary>
    /// A priest name is kept only when PriestRequired is true.
    /// </summary>
    public static string? ResolvePriest(OrderDraft draft) =>
        draft?.PriestRequired == true ? Trimmed(draft.PriestName) : null;

    /// <summary>
    /// Drops contacts whose name and phone are both blank, so a contact with only a relation
    /// disappears. Each remaining field is trimmed, and any blank field becomes null.
    /// </summary>
    public static IReadOnlyList<OrderContactDraft> ResolveContacts(OrderDraft draft) =>
        (draft?.Contacts ?? Array.Empty<OrderContactDraft>())
            .Where(contact => !string.IsNullOrWhiteSpace(contact.Name) || !string.IsNullOrWhiteSpace(contact.Phone))
            .Select(contact => new OrderContactDraft(Trimmed(contact.Name), Trimmed(contact.Phone), Trimmed(contact.Relation)))
            .ToArray();

    public static long TotalPrice(IEnumerable<CartItem> items) => CartProjection.Total(items);

    /// <summary>
    /// ResolveBurialPlace must run before ResolveGuide so that cleared guide fields fall back to
    /// the client. The client phone is stored as given, without trimming. Status and price come
    /// from the caller, not from the draft.
    /// </summary>
    public static OrderRecord ToRecord(OrderDraft draft, long orderId, long totalPrice, string status)
    {
        ArgumentNullException.ThrowIfNull(draft);
        draft = ResolveBurialPlace(draft);
        var (guideName, guidePhone) = ResolveGuide(draft);
        var (hallName, hallTime) = ResolveHall(draft);
        var (crematoriumTime, crematoriumTimeEnd) = ResolveCrematorium(draft);
        return new OrderRecord(
            Id: orderId,
            ClientName: CheckoutFormRules.FormatPersonName(draft.ClientName),
            ClientPhone: draft.ClientPhone,
            Address: draft.Address,
            Comment: draft.Comment,
            TotalPrice: totalPrice,
            Status: status,
            CreatedAt: default,
            default,
            null,
            null,
            DeceasedName: CheckoutFormRules.FormatPersonName(draft.DeceasedName),
            DeceasedBirth: Moment(draft.DeceasedBirth),
            DeceasedDeath: Moment(draft.DeceasedDeath),
            Cemetery: draft.Cemetery,
            GravePlot: draft.GravePlot,
            GraveRow: draft.GraveRow,
            GravePlace: draft.GravePlace,
            GraveLat: draft.GraveLat,
            GraveLon: draft.GraveLon,
            ClientPassportSeries: draft.PassportData,
            null,
            null,
            null,
            null,
            0L,
            0L,
            Moment(draft.CeremonyAt),
            null,
            Apartment: Trimmed(draft.Apartment),
            PriestName: ResolvePriest(draft),
            PriestRequired: draft.PriestRequired,
            Wishes: draft.Wishes,
            FarewellAddress: draft.FarewellAddress,
            Morgue: draft.Morgue,
            CoffinSizeText: ResolveCoffinSize(draft),
            GuideName: guideName,
            GuidePhone: guidePhone,
            PickupAddress: draft.PickupAddress,
            RouteText: draft.RouteText,
            OrderType: draft.OrderType,
            GraveType: draft.GraveType,
            HallNeeded: draft.HallNeeded,
            HallName: hallName,
            HallTime: Moment(hallTime),
            CrematoriumTime: Moment(crematoriumTime),
            CrematoriumTimeEnd: Moment(crematoriumTimeEnd),
            null,
            null,
            null);
    }

    /// <summary>
    /// A null input gives null. For example, 0 becomes 1970-01-01T00:00Z.
    /// </summary>
    private static DateTimeOffset? Moment(long? milliseconds) =>
        milliseconds is { } value ? DateTimeOffset.FromUnixTimeMilliseconds(value) : null;

    /// <summary>
    /// CeremonyAt takes FarewellAt and falls back to BurialAt. A null HallNeeded reads as false,
    /// and null contacts give an empty array.
    /// </summary>
    public static OrderDraft FromOrder(OrderRecord order, IEnumerable<OrderContactRecord>? contacts = null)
    {
        ArgumentNullException.ThrowIfNull(order);
        return new OrderDraft(
            OrderType: order.OrderType,
            ClientName: order.ClientName,
            ClientPhone: order.ClientPhone,
            Address: order.Address,
            Apartment: order.Apartment,
            Comment: order.Comment,
            PassportData: order.ClientPassportSeries,
            DeceasedName: order.DeceasedName,
            DeceasedBirth: Millis(order.DeceasedBirth),
            DeceasedDeath: Millis(order.DeceasedDeath),
            Cemetery: order.Cemetery,
            GraveType: order.GraveType,
            GravePlot: order.GravePlot,
            GraveRow: order.GraveRow,
            GravePlace: order.GravePlace,
            GraveLat: order.GraveLat,
            GraveLon: order.GraveLon,
            CeremonyAt: Millis(order.FarewellAt ?? order.BurialAt),
            PriestRequired: order.PriestRequired || !string.IsNullOrWhiteSpace(order.PriestName),
            PriestName: order.PriestName,
            Wishes: order.Wishes,
            FarewellAddress: order.FarewellAddress,
            Morgue: order.Morgue,
            CoffinSizeText: order.CoffinSizeText,
            GuideName: order.GuideName,
            GuidePhone: order.GuidePhone,
            PickupAddress: order.PickupAddress,
            RouteText: order.RouteText,
            HallNeeded: order.HallNeeded == true,
            HallName: order.HallName,
            HallTime: Millis(order.HallTime),
            CrematoriumTime: Millis(order.CrematoriumTime),
            CrematoriumTimeEnd: Millis(order.CrematoriumTimeEnd),
            UrnBurial: string.Equals(order.OrderType, Cremation, StringComparison.OrdinalIgnoreCase)
                       && !string.IsNullOrWhiteSpace(order.Cemetery),
            Contacts: (contacts ?? Array.Empty<OrderContactRecord>())
                .Select(contact => new OrderContactDraft(contact.Name, contact.Phone, contact.Relation))
                .ToArray());
    }

    /// <summary>
    /// ToUnixTimeMilliseconds truncates sub-millisecond precision, so a round trip through Moment
    /// keeps only whole milliseconds.
    /// </summary>
    private static long? Millis(DateTimeOffset? value) => value?.ToUnixTimeMilliseconds();

    /// <summary>
    /// Only digits are counted. For example, "+375 29" has 5 digits and gets the missing-phone
    /// message, while 7 or more digits move on to the parse check. Contacts are checked after
    /// ResolveContacts, so their phones are already trimmed. A contact without a name is named by
    /// its phone in the message. The result is valid exactly when no messages were added.
    /// </summary>
    public static OrderDraftValidation Validate(OrderDraft draft, IReadOnlyList<CartItem> items)
    {
        ArgumentNullException.ThrowIfNull(draft);
        ArgumentNullException.ThrowIfNull(items);
        var errors = new List<string>();
        if (items.Count == 0)
            errors.Add("Добавьте хотя бы одну позицию.");
        if ((draft.ClientPhone ?? string.Empty).Count(char.IsDigit) < 7)
            errors.Add("Укажите телефон заказчика.");
        else if (!IsStorablePhone(draft.ClientPhone))
            errors.Add("Телефон заказчика не распознан: укажите код оператора, например +375 29 123-45-67.");

        // A contact phone that cannot be stored blocks the order instead of being reformatted.
        foreach (var contact in ResolveContacts(draft))
            if (!string.IsNullOrWhiteSpace(contact.Phone) && !IsStorablePhone(contact.Phone))
                errors.Add($"Телефон контакта «{contact.Name ?? contact.Phone}» не распознан: укажите код оператора.");
        // The dates are compared only when both are present.
        if (draft.DeceasedBirth is { } birth && draft.DeceasedDeath is { } death && death < birth)
            errors.Add("Дата смерти раньше даты рождения.");
        return new OrderDraftValidation(errors.Count == 0, errors);
    }

    /// <summary>
    /// Mask placeholders are accepted; a real number must parse.
    /// </summary>
    public static bool IsStorablePhone(string? phone) =>
        PhoneNormalizer.IsMask(phone) || PhoneNormalizer.ToE164(phone) is not null;

    /// <summary>
    /// Turns a null, empty or whitespace-only value into null.
    /// </summary>
    private static string? Trimmed(string? value)
    {
        var trimmed = value?.Trim();
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }
}
