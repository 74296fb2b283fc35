/*
 * Shared enumerations for the core layer: checkout field keys with their kinds and presence,
 * intent and mutation outcome states, dispatch actions, home and task states, Telegram filters and
 * statuses, order menu items, payment state and the kinds of phone and size edit.
 */
namespace FuneralCRM.Application.CoreApi;

public enum CoreCheckoutKey
{
    ClientName, Address, Apartment, Comment, ClientPhone,
    ClientPassportSeries, ClientPassportNumber, ClientPassportIssuedBy,
    DeceasedName, DeceasedBirth, DeceasedDeath, OrderType, BenefitHandling,
    AgentVisit, Cemetery, GravePlot, GraveRow, GravePlace, GraveType,
    GraveLat, GraveLon, BurialAt, FarewellAddress, Morgue, PickupAddress,
    RouteText, FarewellAt, HallNeeded, HallName, HallTime, CrematoriumTime,
    CrematoriumTimeEnd, PriestRequired, PriestName, Wishes, CoffinSizeText,
    GuideName, GuidePhone
}

public enum CoreCheckoutKind { Text, Phone, Instant, Number, Boolean, Choice }

/// <summary>
/// Three states, so a field left out and a field sent as null stay distinct, a split that a
/// nullable value alone would fold into one.
/// </summary>
public enum CoreCheckoutPresence { Omitted, Null, Value }

public enum CoreDirectoryIntentState
{
    Prepared, Unknown, Applied, Conflict, Rejected, CancelRequested, Cancelled, Pending
}

public enum CoreDispatchAction { Accept, Start, Decline, Assign, Cancel, Complete }

public enum CoreHomeStockStatus { Minus, None, Ok }

public enum CoreHomeTasksState { Loading, Hidden, Failed, Ready }

public enum CoreIntentState
{
    Pending, Unknown, Confirmed, Conflict, Rejected, CancelRequested, Cancelled
}

public enum CoreMemberMutationOutcome { Rejected, Conflict, Unknown }

public enum CoreMutationOutcome { Rejected, Conflict, Unknown }

public enum CoreNotificationTarget { None, Task, Order }

public enum CoreOrderMenuItem { Complete, Tasks, MakeActive, ClearActive, Delete }

public enum CoreOrderPaymentState { Unpaid, Partial, Paid }

/// <summary>
/// Unchanged, Clear and Replace give a phone edit the same keep, empty or set choice that
/// CoreSizeChangeKind gives a size with Preserve, Clear and Select.
/// </summary>
public enum CorePhoneWriteKind { Unchanged, Clear, Replace }

public enum CoreRequisitesSaveOutcome { Rejected, Conflict, Unknown }

public enum CoreSizeChangeKind { Preserve, Clear, Select }

public enum CoreTaskFilter { All, New, InProgress, Done }

public enum CoreTelegramFilter { All, Pending, Sent, Error }

public enum CoreTelegramStatus { Queued, Sending, Sent, Error }
