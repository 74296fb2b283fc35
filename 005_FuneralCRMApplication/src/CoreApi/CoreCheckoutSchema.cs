/*
 * Defines the per-key rules used by checkout field handling: the JSON property name, the value
 * kind, which keys are protected, and the string formats for phones and ISO-8601 instants.
 * InstantTicks turns an instant into UTC ticks as a decimal, and ValidInstant, the birth/death
 * check and LocalDate build on it. LocalInstant and LocalDate convert between user-facing local
 * text and ISO instants with an explicit offset. RequireIntentPhonePermission rejects order
 * intents that touch protected keys when the caller lacks the permission.
 */
namespace FuneralCRM.Application.CoreApi;

using System.Globalization;
using System.Text.RegularExpressions;
public static class CoreCheckoutSchema
{
    /// <summary>
    /// Lowercases only the first character of the enum name, so ClientPhone becomes clientPhone;
    /// Read, Write and the permission check all use this name.
    /// </summary>
    public static string Wire(CoreCheckoutKey key)
    {
        var name = key.ToString();
        return char.ToLowerInvariant(name[0]) + name[1..];
    }

    public static bool Protected(CoreCheckoutKey key) =>
        key is CoreCheckoutKey.ClientPassportSeries or CoreCheckoutKey.ClientPassportNumber or CoreCheckoutKey.ClientPassportIssuedBy or CoreCheckoutKey.ClientPhone or CoreCheckoutKey.GuidePhone;

    /// <summary>
    /// Only the permissions list is consulted; role plays no part in the result.
    /// </summary>
    public static bool CanSeeProtected(string role, IEnumerable<string> permissions) =>
        permissions.Contains("canSeeClientPhone");

    /// <summary>
    /// Keys not listed fall to Text, so a new key becomes a Text field capped at 4000 characters
    /// unless added here.
    /// </summary>
    public static CoreCheckoutKind Kind(CoreCheckoutKey key) => key switch
    {
        CoreCheckoutKey.DeceasedBirth or CoreCheckoutKey.DeceasedDeath or CoreCheckoutKey.BurialAt or
        CoreCheckoutKey.FarewellAt or CoreCheckoutKey.HallTime or CoreCheckoutKey.CrematoriumTime
        or CoreCheckoutKey.CrematoriumTimeEnd => CoreCheckoutKind.Instant,
        CoreCheckoutKey.GraveLat or CoreCheckoutKey.GraveLon => CoreCheckoutKind.Number,
        CoreCheckoutKey.AgentVisit or CoreCheckoutKey.HallNeeded or CoreCheckoutKey.PriestRequired => CoreCheckoutKind.Boolean,
        CoreCheckoutKey.OrderType or CoreCheckoutKey.BenefitHandling or CoreCheckoutKey.GraveType => CoreCheckoutKind.Choice,
        CoreCheckoutKey.ClientPhone or CoreCheckoutKey.GuidePhone => CoreCheckoutKind.Phone,
        _ => CoreCheckoutKind.Text
    };

    /// <summary>
    /// Matches a plus, three digits with a nonzero first, literal asterisk groups and two final
    /// digits, e.g. +123 *** ** 45; \z also rejects a trailing newline.
    /// </summary>
    public static bool ValidMaskedPhone(string value) => 
        Regex.IsMatch(value, @"^\+[1-9][0-9]{2} \*\*\* \*\* [0-9]{2}\z", RegexOptions.CultureInvariant);

    /// <summary>
    /// Allows 8 to 15 digits after the plus, with no leading zero and no spaces or separators.
    /// </summary>
    public static bool ValidPhone(string value) => Regex.IsMatch(value, @"^\+[1-9][0-9]{7,14}\z", RegexOptions.CultureInvariant);

    /// <summary>
    /// Groups 1-6 are the date and time fields, 7 the optional 1-9 digit fraction, 8 either Z or
    /// the whole offset, 9 its sign, 10-11 offset hours and minutes.
    /// </summary>
    private static Match Parts(string value) => Regex.Match(value,
        @"^([0-9]{4})-([0-9]{2})-([0-9]{2})T([0-9]{2}):([0-9]{2}):([0-9]{2})(?:\.([0-9]{1,9}))?(Z|([+-])([0-9]{2}):([0-9]{2}))\z",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Any parse or range failure surfaces as CoreApiException from InstantTicks and becomes false.
    /// </summary>
    public static bool ValidInstant(string value)
    {
        try { InstantTicks(value); return true; }
        catch (CoreApiException) { return false; }
    }

    public static decimal InstantTicks(string value)
    {
        var m = Parts(value);
        int N(int i) => int.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture);
        // Success is tested first so N never parses empty groups, and year 0 is rejected before
        // DaysInMonth sees it; DaysInMonth rejects e.g. 2023-02-29, and seconds stop at 59.
        if (!m.Success || N(1) < 1 || N(2) < 1 || N(2) > 12 || N(3) < 1 || N(3) > DateTime.DaysInMonth(N(1), N(2))
            || N(4) > 23 || N(5) > 59 || N(6) > 59)
            throw new CoreApiException("invalid_date");
        var offset = 0;
        if (m.Groups[8].Value != "Z")
        {
            if (N(10) > 23 || N(11) > 59) throw new CoreApiException("invalid_date");
            // Offset is in minutes and subtracted below to reach UTC: +03:00 gives 180, so
            // 2020-01-01T03:00:00+03:00 yields the ticks of 2020-01-01T00:00 UTC.
            offset = (N(10) * 60 + N(11)) * (m.Groups[9].Value == "-" ? -1 : 1);
        }
        // Kept as decimal because nine fraction digits exceed tick precision: .5 adds 5,000,000
        // ticks, .000000001 adds 0.01 of a tick.
        var fraction = m.Groups[7].Success ? decimal.Parse("0." + m.Groups[7].Value, CultureInfo.InvariantCulture) : 0m;
        // After the offset is applied the result can fall outside DateTime's tick range, which
        // LocalDate checks before using it.
        return new DateTime(N(1), N(2), N(3), N(4), N(5), N(6), DateTimeKind.Unspecified).Ticks - offset * TimeSpan.TicksPerMinute + fraction * TimeSpan.TicksPerSecond;
    }

    public static string LocalInstant(string text, CoreCheckoutKey key, string timezone)
    {
        // Birth and death take a date only and resolve to local midnight; other keys need hours
        // and minutes.
        var format = key is CoreCheckoutKey.DeceasedBirth or CoreCheckoutKey.DeceasedDeath ? "dd.MM.yyyy" : "dd.MM.yyyy HH:mm";
        // Any timezone other than Europe/Minsk, or text not exactly in the format, is reported as
        // an invalid field for this key.
        if (timezone != "Europe/Minsk" || !DateTime.TryParseExact(text, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            throw new CoreApiException("invalid_checkout_field:" + Wire(key));
        var zone = TimeZoneInfo.FindSystemTimeZoneById(timezone);
        // Local times skipped or repeated by a clock change are rejected rather than guessed.
        if (zone.IsInvalidTime(date) || zone.IsAmbiguousTime(date)) throw new CoreApiException("invalid_date");
        var offset = ResolveLocalOffset(date, zone);
        // At UTC+3, 05.03.2021 14:30 gives 2021-03-05T14:30:00+03:00.
        return date.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture) + (offset < TimeSpan.Zero ? "-" : "+") + offset.Duration().ToString(@"hh\:mm", CultureInfo.InvariantCulture);
    }

    private static TimeSpan ResolveLocalOffset(DateTime date, TimeZoneInfo zone)
    {
        // Candidates are the standard and daylight offsets of adjustment rules within a year of
        // the date, plus the offset the zone reports directly, with duplicates removed.
        var offsets = zone.GetAdjustmentRules()
            .Where(r => r.DateStart.Year <= date.Year + 1 && r.DateEnd.Year >= date.Year - 1)
            .SelectMany(r => new[] { zone.BaseUtcOffset + r.BaseUtcOffsetDelta, zone.BaseUtcOffset + r.BaseUtcOffsetDelta + r.DaylightDelta })
            .Append(zone.GetUtcOffset(date))
            .Distinct()
            .ToList();
        var matches = new List<TimeSpan>();
        foreach (var offset in offsets)
        {
            var ticks = date.Ticks - offset.Ticks;
            if (ticks < DateTime.MinValue.Ticks || ticks > DateTime.MaxValue.Ticks) continue;
            // An offset counts only if converting the implied UTC instant back to the zone
            // reproduces the same local wall time.
            if (TimeZoneInfo.ConvertTime(new DateTimeOffset(new DateTime(ticks, DateTimeKind.Utc)), zone).DateTime == date)
                matches.Add(offset);
        }
        // Exactly one match is the answer. With none, the current offset is used only when
        // subtracting it would leave DateTime's range; several matches, or none otherwise, throw.
        if (matches.Count == 1) return matches[0];
        var current = zone.GetUtcOffset(date);
        var limited = date.Ticks - current.Ticks;
        if (matches.Count == 0 && (limited < DateTime.MinValue.Ticks || limited > DateTime.MaxValue.Ticks)) return current;
        throw new CoreApiException("invalid_date");
    }

    public static string LocalDate(string iso, CoreCheckoutKey key, string timezone)
    {
        if (!ValidInstant(iso)) throw new CoreApiException("invalid_date");
        var instant = InstantTicks(iso);
        // Range is checked before the long cast and DateTime construction, so out-of-range
        // instants throw invalid_date instead of a DateTime range exception.
        if (instant < DateTime.MinValue.Ticks || instant > DateTime.MaxValue.Ticks)
            throw new CoreApiException("invalid_date");
        // The cast drops any fraction of a tick.
        var utc = new DateTimeOffset(new DateTime((long)instant, DateTimeKind.Utc));
        var zone = TimeZoneInfo.FindSystemTimeZoneById(timezone);
        // Local ticks are checked too, since adding the zone offset near DateTime's limits would
        // overflow the conversion below.
        var localTicks = instant + zone.GetUtcOffset(utc).Ticks;
        if (localTicks < DateTime.MinValue.Ticks || localTicks > DateTime.MaxValue.Ticks)
            throw new CoreApiException("invalid_date");
        var local = TimeZoneInfo.ConvertTime(utc, zone);
        // Uses the same formats LocalInstant parses, so its output can be fed back to it.
        return local.ToString(key is CoreCheckoutKey.DeceasedBirth or CoreCheckoutKey.DeceasedDeath ? "dd.MM.yyyy" : "dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
    }

    public static void RequireIntentPhonePermission(CoreOrderIntent intent, string role, IEnumerable<string> permissions)
    {
        if (CanSeeProtected(role, permissions)) return;
        // The body is parsed only for callers without the permission.
        using var json = System.Text.Json.JsonDocument.Parse(intent.BodyBytes());
        // Any protected key present under order, even with a null value, fails with status 403;
        // bodies with no order object pass.
        if (json.RootElement.TryGetProperty("order", out var order) && order.ValueKind == System.Text.Json.JsonValueKind.Object &&
            Enum.GetValues<CoreCheckoutKey>().Any(k => Protected(k) && order.TryGetProperty(Wire(k), out _)))
            throw new CoreApiException("phone_permission_required", 403);
    }
}
