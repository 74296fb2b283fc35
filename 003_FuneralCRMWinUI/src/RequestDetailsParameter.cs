using FuneralCRM.Application.Authentication;

namespace FuneralCRM.WinUI;

/// <summary>
/// Параметр навигации к заявке: сессия пользователя и идентификатор заявки.
/// </summary>
public sealed class RequestDetailsParameter
{
    /// <summary>
    /// Holds the session and request id together so the details page gets both from one navigation
    /// parameter.
    /// </summary>
    public RequestDetailsParameter(AuthSession session, long requestId)
    {
        Session = session;
        RequestId = requestId;
    }

    public AuthSession Session { get; }

    public long RequestId { get; }
}
