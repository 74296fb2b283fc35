namespace FuneralCRM.Application.CoreApi;

public sealed partial class CoreTelegramOutbox
{
    private static readonly HashSet<string> RefusalCodes = new(StringComparer.Ordinal)
    {
        "telegram_rejected", "telegram_not_configured", "telegram_source_unavailable",
    };

    /// <summary>
    /// Moves one row through the backend. A row whose earlier send may have gone out is first read
    /// back, and is created again only when the server does not have it. Before a request the row
    /// is stored as Sending, so a crash leaves it marked as in flight; a refusal ends it as an
    /// error, and a lost answer leaves it as delivery unknown for the next reconciliation.
    /// </summary>
    private async Task Exchange(CoreSnapshot s, CoreTelegramItem item, bool remoteExists, CancellationToken ct, bool retry = false)
    {
        if (!retry && (item.Status == CoreTelegramStatus.Sending || item.Attempted))
        {
            try
            {
                await Replace(s, Parse(item, await wire.ReadAsync(s, item, ct)), ct);
                return;
            }
            catch (CoreApiException e) when (e.Status == 404)
            {
                // The server never got the row, so it is sent below as a first attempt.
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                await MarkUnknown(s, item);
                return;
            }
        }
        var sending = item with
        {
            Status = CoreTelegramStatus.Sending,
            Attempted = true,
            RetryAttempted = retry || item.RetryAttempted,
            RetryUncertain = retry,
        };
        await Replace(s, sending, ct);
        try
        {
            var receipt = retry && remoteExists
                ? await wire.RetryAsync(s, sending, ct)
                : await wire.CreateAsync(s, sending, ct);
            await Replace(s, Parse(sending, receipt), ct);
        }
        catch (CoreApiException e) when (e.Status is >= 400 and < 500 and not 401 and not 408 and not 429)
        {
            await Replace(s, sending with
            {
                Status = CoreTelegramStatus.Error,
                ErrorCode = RefusalCodes.Contains(e.Code) ? e.Code : "telegram_rejected",
                RetryUncertain = false,
            }, ct);
        }
        catch (OperationCanceledException)
        {
            await MarkUnknown(s, sending);
            throw;
        }
        catch (Exception)
        {
            await MarkUnknown(s, sending);
        }
    }
}
