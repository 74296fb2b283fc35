/*
 * Maps a failed login's error code and HTTP status to one of three fixed Russian messages for the
 * user.
 */
namespace FuneralCRM.Application.CoreApi;

/// <summary>Russian login copy keyed off the shared Core classifier.</summary>
public static class CoreLoginErrorText
{
    public const string InvalidCredentials = "Неверный email или пароль. Проверьте данные и попробуйте ещё раз.";
    public const string RateLimited = "Слишком много попыток входа. Подождите немного и попробуйте снова.";
    public const string Network = "Нет связи с сервером. Проверьте интернет и повторите вход.";

    public static string LoginMessage(string? code, int? status)
    {
        // Rate limiting is checked first, so a 429 status wins even when the code says invalid
        // credentials.
        if (status == 429 || code == "rate_limited" || code == "too_many_requests" || code == "try_later")
            return RateLimited;
        if (status == 401 || code == "invalid_credentials" || code == "unauthorized")
            return InvalidCredentials;
        // Any other combination, including a null code and null status, falls back to the network
        // message.
        return Network;
    }
}
