/*
 * Three enumerations naming call directions, routing targets and the modes for handling future
 * calls.
 */
namespace FuneralCRM.Domain.Ats;

public enum CallDirection
{
    Incoming,
    Outgoing,
    Missed
}

public enum RouteTarget
{
    Admin,
    Manager,
    Staff,
    Number
}

public enum FutureCallsMode
{
    Admin,
    Manager,
    Responsible,
    Manual,
    Blacklist
}
