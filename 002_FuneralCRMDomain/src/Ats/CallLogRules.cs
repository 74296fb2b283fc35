/*
 * Static rules for the call log that classify raw call records by direction and status, filter and
 * sort lists of them, and turn their fields into display text, recording URLs and cache file
 * names. Filter and OfOrder build on MatchesPhone, Matches, DirectionOf and IsMissed, so changing
 * how a direction or status string is read changes which calls those lists return. No state is
 * kept between calls.
 */
using System.Globalization;

namespace FuneralCRM.Domain.Ats;

public static class CallLogRules
{
    public static bool CanOpen(Security.UserRole role, bool gateOpen) =>
        role == Security.UserRole.Admin && gateOpen;

    public static CallDirection DirectionOf(CallRecord call)
    {
        ArgumentNullException.ThrowIfNull(call);
        // Any direction other than MISSED or OUTGOING, even an empty one, counts as incoming; case
        // and surrounding spaces are ignored.
        return call.RawDirection.Trim().ToUpperInvariant() switch
        {
            "MISSED" => CallDirection.Missed,
            "OUTGOING" => CallDirection.Outgoing,
            _ => CallDirection.Incoming,
        };
    }

    public static bool IsMissed(CallRecord call)
    {
        ArgumentNullException.ThrowIfNull(call);
        // An outgoing call with status BUSY is missed here, while DirectionOf still reports it as
        // outgoing.
        if (call.RawDirection.Trim().ToUpperInvariant() == "MISSED") return true;
        var status = call.RawStatus.Trim().ToUpperInvariant();
        return status is "MISSED" or "NO_ANSWER" or "NOANSWER" or "BUSY";
    }

    /// <summary>
    /// Missed uses the wider IsMissed test, so one call can match both Missed and Outgoing.
    /// </summary>
    public static bool Matches(CallRecord call, CallDirection filter) =>
        filter switch
        {
            CallDirection.Outgoing => DirectionOf(call) == CallDirection.Outgoing,
            CallDirection.Missed => IsMissed(call),
            _ => DirectionOf(call) == CallDirection.Incoming,
        };

    public static bool MatchesPhone(CallRecord call, string? query)
    {
        ArgumentNullException.ThrowIfNull(call);
        var digitsQuery = Digits(query);
        // Only digits count, so "+7 (900)" becomes 7900; a query without digits matches every
        // call.
        if (digitsQuery.Length == 0) return true;
        var digitsPhone = Digits(call.CallerPhone);
        if (digitsPhone.Length == 0) return false;
        // Containment is checked both ways: query 79001234567 matches stored 9001234567.
        return digitsPhone.Contains(digitsQuery, StringComparison.Ordinal)
            || digitsQuery.Contains(digitsPhone, StringComparison.Ordinal);
    }

    public static IReadOnlyList<CallRecord> Filter(
        IEnumerable<CallRecord> calls,
        string? phone = null,
        CallDirection? direction = null)
    {
        ArgumentNullException.ThrowIfNull(calls);
        // A null direction skips that filter; results come newest first.
        IReadOnlyList<CallRecord> result = [.. calls
            .Where(call => MatchesPhone(call, phone))
            .Where(call => !direction.HasValue || Matches(call, direction.Value))
            .OrderByDescending(call => call.CreatedAt)];
        return result;
    }

    public static IReadOnlyList<CallRecord> OfOrder(IEnumerable<CallRecord> calls, long orderId)
    {
        ArgumentNullException.ThrowIfNull(calls);
        // The stored OrderId is compared as trimmed text, so a value with leading zeros never
        // matches.
        var key = orderId.ToString(CultureInfo.InvariantCulture);
        IReadOnlyList<CallRecord> result = [.. calls
            .Where(call => call.OrderId?.Trim() == key)
            .OrderByDescending(call => call.CreatedAt)];
        return result;
    }

    public static string DirectionLabel(CallDirection direction) => direction switch
    {
        CallDirection.Outgoing => "Исходящий",
        CallDirection.Missed => "Пропущенный",
        _ => "Входящий",
    };

    /// <summary>
    /// Unknown statuses are shown trimmed as given; null or blank ones get a placeholder.
    /// </summary>
    public static string StatusLabel(string? status) => (status ?? string.Empty).Trim().ToUpperInvariant() switch
    {
        "ANSWERED" => "Отвечен",
        "NOANSWER" or "MISSED" or "NO_ANSWER" or "BUSY" => "Пропущен",
        "RINGING" => "Звонит",
        "FAILED" => "Ошибка",
        "CANCELED" or "CANCELLED" => "Отменён",
        _ => string.IsNullOrWhiteSpace(status) ? "Без статуса" : status.Trim(),
    };

    /// <summary>
    /// For example, 125 seconds gives 2:05; zero or negative gives a dash.
    /// </summary>
    public static string Duration(int seconds) =>
        seconds <= 0 ? "—" : $"{seconds / 60}:{seconds % 60:00}";

    public static string Title(CallRecord call)
    {
        ArgumentNullException.ThrowIfNull(call);
        if (!string.IsNullOrWhiteSpace(call.ClientName)) return call.ClientName.Trim();
        if (!string.IsNullOrWhiteSpace(call.CallerPhone)) return call.CallerPhone.Trim();
        return "Номер скрыт";
    }

    public static bool HasAnalysis(CallRecord call)
    {
        ArgumentNullException.ThrowIfNull(call);
        return call.QualityScore is not null
            || !string.IsNullOrWhiteSpace(call.QualitySummary)
            || !string.IsNullOrWhiteSpace(call.TranscriptId);
    }

    public static IReadOnlyList<string> Flags(CallTranscript transcript)
    {
        ArgumentNullException.ThrowIfNull(transcript);
        List<string> raw = [];
        if (transcript.Rude) raw.Add("Грубость");
        if (transcript.StealAttempt) raw.Add("Риск увода заказа");
        raw.AddRange(transcript.RiskFlags ?? []);
        // Duplicates are removed in first-seen order, so the two built-in flags come before
        // RiskFlags entries.
        IReadOnlyList<string> result = [.. raw.Distinct(StringComparer.Ordinal).Where(flag => !string.IsNullOrWhiteSpace(flag))];
        return result;
    }

    public static string? RecordingUrl(string? baseUrl, string? file)
    {
        var root = (baseUrl ?? string.Empty).Trim().TrimEnd('/');
        var name = (file ?? string.Empty).Trim();
        if (root.Length == 0 || name.Length == 0) return null;
        // The file name is percent-escaped, so a "/" in it stays inside one path segment; a blank
        // base or name gives null.
        return $"{root}/api/recordings/{Uri.EscapeDataString(name)}";
    }

    public static string CacheFileName(string file)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(file);
        // Any directory part is dropped, then each character the platform forbids in file names
        // becomes an underscore.
        var raw = Path.GetFileName(file.Trim());
        foreach (var c in Path.GetInvalidFileNameChars()) raw = raw.Replace(c, '_');
        return raw;
    }

    private static string Digits(string? value) =>
        new((value ?? string.Empty).Where(char.IsAsciiDigit).ToArray());
}
