/*
 * Carries the session and an optional phone number into a call log.
 */
using FuneralCRM.Application.Authentication;

namespace FuneralCRM.WinUI;

public sealed record CallLogParameter(AuthSession Session, string? Phone = null);
