/*
 * A post-login task, named "auth-session-persistence", that passes the whole session to the
 * injected store's SaveAsync and returns that task as is.
 */
namespace FuneralCRM.Application.Authentication;

public sealed class AuthSessionPersistenceTask : IPostLoginTask
{
    private IAuthSessionStore sessionStore;

    public AuthSessionPersistenceTask(
        IAuthSessionStore sessionStore)
    {
        this.sessionStore = sessionStore;
    }

    public string Name => "auth-session-persistence";

    public Task ExecuteAsync(AuthSession session, CancellationToken cancellationToken)
        => sessionStore.SaveAsync(session, cancellationToken);
}
