namespace FuneralCRM.Application.CoreApi;

/// <summary>
/// Sorts a failed write into the three outcomes the screens tell apart. A conflict (409, 412) means
/// the record changed under the user; a refusal the server or the local checks gave (4xx, or a
/// local code with no status) is a rejection worded by the caller; anything else — no answer, a
/// 5xx, an unreadable reply — leaves the outcome unknown, so a retry with the same command id is
/// the safe path.
/// </summary>
public static class CoreMutationFailure
{
    private static readonly HashSet<string> Transport = new(StringComparer.Ordinal)
    {
        "invalid_response", "response_too_large", "redirect_rejected", "invalid_receipt", "request_failed"
    };

    /// <summary>
    /// <paramref name="rejected"/> gets the server's error code, or null when the reply carried none.
    /// </summary>
    public static (CoreMutationOutcome Outcome, string Message) Classify(Exception error, Func<string?, string> rejected)
    {
        ArgumentNullException.ThrowIfNull(rejected);
        if (error is not CoreApiException api)
            return (CoreMutationOutcome.Unknown, "Нет связи с сервером.");
        if (api.Status is 409 or 412)
            return (CoreMutationOutcome.Conflict, "Данные уже изменили.");
        if (api.Status is >= 400 and < 500)
            return (CoreMutationOutcome.Rejected, rejected(api.Code == "request_failed" ? null : api.Code));
        if (api.Status is null && !Transport.Contains(api.Code))
            return (CoreMutationOutcome.Rejected, rejected(api.Code));
        return (CoreMutationOutcome.Unknown, "Нет связи с сервером.");
    }

    /// <summary>
    /// True when the write certainly did not apply (a refusal or a conflict), so the command that
    /// carried it is settled; false when the outcome is open and the same command must be retried.
    /// </summary>
    public static bool IsDefinitive(CoreApiException error) =>
        error.Status is >= 400 and < 500 and not 401 and not 408 and not 429
        || error.Status is null && !Transport.Contains(error.Code);
}
