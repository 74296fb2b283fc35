/*
 * Reads salary records from Core for one session and turns each JSON row into a CoreSalaryRecord.
 * ReadAsync checks read authority and collects every page of the salary/records listing through
 * CoreRecordsReader, keyed by the id field. It maps each row with Map, then checks authority a
 * second time before returning the list.
 */
using System.Text.Json;
using FuneralCRM.Application.CoreApi;
namespace FuneralCRM.Infrastructure.CoreApi;
/// <summary>Core-owned salary records.</summary>
public sealed class CoreSalarySource(CoreApiClient api, ICoreOpaqueIds ids)
{
    private CoreApiClient Api { get; } = api;
    private ICoreOpaqueIds Ids { get; } = ids;
    /// <summary>Validate once, read all source pages, map the records, then revalidate.</summary>
    public async Task<IReadOnlyList<CoreSalaryRecord>> ReadAsync(CoreSnapshot session, CancellationToken ct)
    {
        await Api.ValidateReadAuthorityAsync(session, ct);
        var rows = await new CoreRecordsReader(Api, Ids).PagesAsync(session, "salary/records", "records", "id", ct);
        // ToArray runs every row through Map before the second check, so a malformed row throws
        // before any list is returned.
        var result = rows.Select(Map).ToArray();
        await Api.ValidateReadAuthorityAsync(session, ct);
        return result;
    }
    /// <summary>Pure schema and exact-cent parser.</summary>
    public static CoreSalaryRecord Map(JsonElement row)
    {
        string? t(string n) => row.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        DateTimeOffset? ts(string n) => DateTimeOffset.TryParse(t(n), System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal, out var d) ? d : null;
        if (t("type") is not { } type || !CoreSalaryRules.Types.Contains(type))
            throw new CoreApiException("invalid_salary_record");
        if (!row.TryGetProperty("amount", out var am) || am.ValueKind != JsonValueKind.Number)
            throw new CoreApiException("invalid_salary_record");
        // The amount arrives in major units and is kept as whole cents, with halves rounded away
        // from zero: 12.345 becomes 1234.5 and then 1235, and -0.005 becomes -1.
        var amount = (long)Math.Round(am.GetDecimal() * 100, MidpointRounding.AwayFromZero);
        var id = CoreRecordsReader.RequiredId(row, "id");
        var staff = t("staffId") ?? throw new CoreApiException("invalid_salary_record");
        var paid = row.TryGetProperty("isPaid", out var pd) && pd.ValueKind == JsonValueKind.True;
        // A missing version, or a number that is not a whole Int64, maps to 0 instead of failing.
        var version = row.TryGetProperty("version", out var v) && v.TryGetInt64(out var vv) ? vv : 0L;
        return new CoreSalaryRecord(id, staff, t("assignmentId"), t("orderId"), type, amount, t("description"),
            ts("date"), paid, ts("paidAt"), t("paymentReference"), version);
    }
}
