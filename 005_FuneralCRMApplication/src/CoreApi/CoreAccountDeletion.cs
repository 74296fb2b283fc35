using System.Net.Http;

namespace FuneralCRM.Application.CoreApi;

/// <summary>How a failed account deletion is read: whether the session is over, and what to tell the user.</summary>
public static class CoreAccountDeletion
{
    /// <summary>The session can no longer be used, so the deletion dialog ends in a local sign-out.</summary>
    public static bool SessionEnded(Exception exception)
        => exception is CoreApiException { Code: "stale_session" or "unauthorized" or "context_changed" };

    public static string Message(Exception exception) => exception switch
    {
        CoreApiException { Code: "invalid_credentials" } or CoreApiException { Status: 403 } => "Неверный пароль. Проверьте его и попробуйте ещё раз.",
        CoreApiException { Status: 429 } or CoreApiException { Code: "rate_limited" } => CoreLoginErrorText.RateLimited,
        HttpRequestException or CoreApiException { Status: null } => CoreLoginErrorText.Network,
        _ => "Не удалось удалить аккаунт. Попробуйте позже.",
    };
}
