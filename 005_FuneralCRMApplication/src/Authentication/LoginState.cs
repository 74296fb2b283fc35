/*
 * An immutable snapshot of login progress: IsBusy is true only for the five in-flight phases
 * listed, and CanSubmit is its negation.
 */
namespace FuneralCRM.Application.Authentication;

public sealed record LoginState(
    LoginPhase Phase,
    string Email = "",
    string? ErrorMessage = null)
{
    public bool IsBusy =>
        Phase is
            LoginPhase.Validating or
            LoginPhase.Authenticating or
            LoginPhase.LoadingProfile or
            LoginPhase.ResolvingTenant or
            LoginPhase.StartingShell;

    public bool CanSubmit => !IsBusy;
}
