/*
 * Holds an order that may be only partly filled in, as an immutable record. Every field defaults
 * to null or false, so callers can set just what is known and make updated copies with `with`
 * expressions. Dates and times are stored as nullable long values, and grave coordinates as
 * nullable doubles.
 */
namespace FuneralCRM.Domain.Orders;

/// <summary>
/// Record equality compares Contacts by list reference, not by the items in it.
/// </summary>
public sealed record OrderDraft(
    string? OrderType = null,
    string? ClientName = null,
    string? ClientPhone = null,
    string? Address = null,
    string? Apartment = null,
    string? Comment = null,
    string? PassportData = null,
    string? DeceasedName = null,
    long? DeceasedBirth = null,
    long? DeceasedDeath = null,
    string? Cemetery = null,
    string? GraveType = null,
    string? GravePlot = null,
    string? GraveRow = null,
    string? GravePlace = null,
    double? GraveLat = null,
    double? GraveLon = null,
    long? CeremonyAt = null,
    bool PriestRequired = false,
    string? PriestName = null,
    string? Wishes = null,
    string? FarewellAddress = null,
    string? Morgue = null,
    string? CoffinSizeText = null,
    string? GuideName = null,
    string? GuidePhone = null,
    string? PickupAddress = null,
    string? RouteText = null,
    bool HallNeeded = false,
    string? HallName = null,
    long? HallTime = null,
    long? CrematoriumTime = null,
    long? CrematoriumTimeEnd = null,
    bool UrnBurial = false,
    IReadOnlyList<OrderContactDraft>? Contacts = null);
