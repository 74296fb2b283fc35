namespace FuneralCRM.Application.Authentication;

/// <summary>
/// One unit of best-effort work that <see cref="IPostLoginBootstrap"/> starts
/// on every successful login.
/// </summary>
/// <remarks>
/// Named, because a task that fails and reports nothing is
/// indistinguishable from one that has nothing to do — which is what let a
/// misconfigured alert feed run for an unknown amount of time unnoticed.
/// The name is all a diagnostics line needs; it carries no result or state,
/// because the bootstrap's only job is to make sure a failure is answerable,
/// not to orchestrate the work.
/// </remarks>
public interface IPostLoginTask
{
    /// <summary>
    /// Used only as the diagnostics label, so it should stay unique among the post-login tasks.
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Each task must fail in isolation, so one task's exception must not stop the others.
    /// </summary>
    Task ExecuteAsync(AuthSession session, CancellationToken cancellationToken);
}
