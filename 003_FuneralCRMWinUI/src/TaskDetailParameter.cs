/*
 * Pairs a signed-in session with a task id in one object; both values are fixed at construction.
 */
using FuneralCRM.Application.Authentication;

namespace FuneralCRM.WinUI;

public sealed class TaskDetailParameter
{
    public TaskDetailParameter(AuthSession session, long taskId)
    {
        Session = session;
        TaskId = taskId;
    }

    public AuthSession Session { get; }
    public long TaskId { get; }
}
