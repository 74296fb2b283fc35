using System.Globalization;
using System.Text.Json.Nodes;

namespace FuneralCRM.Application.CoreApi;


/// <summary>
/// Pure request bodies and copy for the mobile salary mutations (penalty / defaults /
/// staff settings / mark paid). No I/O, no framework types.
///
/// Each body carries one command id per user action and the record version it is based
/// on. Penalty and agent-default money goes on the wire as decimal converted from cents.
/// Staff ids cross the wire as lowercase canonical UUIDs.
/// </summary>
public static class CoreSalaryWriteRules
{
    /// <summary>Enabled salary types shown in the staff type picker.</summary>
    public static readonly string[] SalaryTypes = new[]
        { "DEFAULT", "FIXED", "PERCENT_ORDER", "PERCENT_SERVICES", "MIXED" };

    /// <summary>
    /// A rejected "already_paid" is matched before Classify so it gets its own message instead of
    /// the generic rejection copy.
    /// </summary>
    public static (CoreMutationOutcome Kind, string Message) WriteFailure(Exception error)
    {
        if (error is CoreApiException { Code: "already_paid" })
            return (CoreMutationOutcome.Rejected, "Запись уже отмечена выплаченной.");
        // Only codes that Classify treats as rejections use this mapping. Any code not listed
        // falls back to the generic "check the data" message.
        var failure = CoreMutationFailure.Classify(error, code => code switch
        {
            "forbidden" or "permission_denied" => "Недостаточно прав.",
            "payment_reference_required" => "Укажите основание выплаты.",
            _ => "Не удалось сохранить. Проверьте данные."
        });
        // Conflict and every non-rejected outcome replace the classified text with fixed copy. The
        // Unknown copy promises no duplicate, which depends on a retry reusing the same commandId.
        return failure.Item1 switch
        {
            CoreMutationOutcome.Rejected => (CoreMutationOutcome.Rejected, failure.Item2),
            CoreMutationOutcome.Conflict => (CoreMutationOutcome.Conflict, "Данные уже изменили. Список обновлён."),
            _ => (CoreMutationOutcome.Unknown, "Нет связи с сервером. Повторите — запись не задвоится.")
        };
    }

    public static string SalaryTypeTitle(string t) => t switch
    {
        "DEFAULT" => "По умолчанию", "FIXED" => "Фиксированная",
        "PERCENT_ORDER" => "Процент от заказа", "PERCENT_SERVICES" => "Процент от услуг",
        "MIXED" => "Смешанная", _ => t
    };

    /// <summary>CRM's salary management permission, mirrored from the org projection.</summary>
    public static bool CanManage(CoreOrganization org) =>
        org is not null && org.Service.CanWrite &&
        org.Perms.AsSpan().Contains("canManageSalary");

    /// <summary>
    /// Cents become a fixed two-decimal invariant string, for example 1234 gives "12.34" and 5
    /// gives "0.05".
    /// </summary>
    static string Money(long cents) => (cents / 100m).ToString("0.00", CultureInfo.InvariantCulture);

    static void Uuid(string id)
    {
        // Requires the 36-character hyphenated form as well as a parsable Guid, so braced or
        // 32-digit forms that Guid accepts are rejected.
        if (!Guid.TryParse(id, out _) || id.Length != 36)
            throw new CoreApiException("invalid_staff", 400);
    }

    // -------------------------------------------------------------- penalty

    /// <summary>One combined wire description: "reason: note" when both,
    /// reason alone when no note, note alone when no reason, "Штраф" fallback.</summary>
    public static string PenaltyDescription(string reason, string note)
    {
        // A null note counts as empty. A reason that is blank after trimming counts as absent.
        var n = (note ?? "").Trim();
        var r = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim();
        if (r != null && n.Length > 0) return r + ": " + n;
        // For example ("Опоздание", "") gives "Опоздание", (null, "") gives "Штраф", and (" ",
        // "x") gives "x".
        return r ?? (n.Length > 0 ? n : "Штраф");
    }

    /// <summary>CRM's create-penalty body. A penalty REDUCES pay, so the create
    /// contract sends amount <c>-|value|</c> (a positive value is sent negative).
    /// <paramref name="date"/> is when the penalty was given, sent as UTC.</summary>
    public static JsonObject PenaltyBody(string commandId, string staffId, long amountCents,
        string description, DateTimeOffset date)
    {
        // The staff id is checked before anything else, so a bad id reports invalid_staff even if
        // the amount is also invalid.
        Uuid(staffId);
        var d = description.Trim(); // online description is REQUIRED
        // A zero or negative amount is refused because the sign is applied here. For example, 1234
        // cents goes out as -12.34.
        if (amountCents <= 0 || d.Length == 0 || d.Length > 2000)
            throw new CoreApiException("invalid_salary_record", 400);
        return new JsonObject
        {
            ["commandId"] = commandId,
            ["version"] = 0, // create is version 0
            ["staffId"] = staffId.ToLowerInvariant(),
            ["type"] = "PENALTY",
            // Penalty reduces pay: sent as -|value|.
            ["amount"] = JsonValue.Create(decimal.Parse("-" + Money(amountCents),
                CultureInfo.InvariantCulture)),
            ["description"] = d,
            ["date"] = date.UtcDateTime.ToString(
                "yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture)
        };
    }

    /// <summary>CRM's mark-paid body: records the exact visible version, requires a
    /// trimmed reference of 1 to 256 chars, and refuses an already-paid or version-0
    /// record before any network hop.</summary>
    public static JsonObject PaidBody(string commandId, CoreSalaryRecord r, string reference)
    {
        // The reference is checked first, so a missing reference is reported even for an
        // already-paid record.
        var reason = (reference ?? "").Trim();
        if (reason.Length == 0 || reason.Length > 256)
            throw new CoreApiException("payment_reference_required", 400);
        if (r.IsPaid) throw new CoreApiException("already_paid", 409);
        // Version 0 means the record was never created on the server, so there is nothing to mark
        // paid.
        if (r.Version < 1) throw new CoreApiException("invalid_version", 400);
        return new JsonObject { ["commandId"] = commandId, ["version"] = r.Version,
            ["paymentReference"] = reason };
    }

    // ---------------------------------------------------------- agent config

    public static JsonObject AgentConfigBody(string commandId, CoreAgentConfig c)
    {
        // NaN is tested explicitly because comparisons with NaN are false and would let it pass
        // the range checks.
        if (c.FixedCents < 0 || double.IsNaN(c.PercentOfOrder)
            || c.PercentOfOrder < 0 || c.PercentOfOrder > 1 || c.Version < 0)
            throw new CoreApiException("invalid_salary_config", 400);
        // Money goes out as a decimal, for example FixedCents 150000 gives 1500.00.
        return new JsonObject
        {
            ["commandId"] = commandId,
            ["version"] = c.Version,
            ["fixedAmount"] = JsonValue.Create(decimal.Parse(Money(c.FixedCents),
                CultureInfo.InvariantCulture)),
            // The rate is sent as a 0…1 share, rounded to 6 decimal places.
            ["percentOfOrder"] = JsonValue.Create(Math.Round((decimal)c.PercentOfOrder, 6,
                MidpointRounding.AwayFromZero)),
            ["isActive"] = c.IsActive
        };
    }

    // --------------------------------------------------------- staff payroll

    /// <summary>CRM's staff pay settings body: an enabled salary type, fixed amount,
    /// percent of order as a 0…1 share and a personal coefficient up to 1000.</summary>
    public static JsonObject StaffPayrollBody(string commandId, CoreStaffPayroll p)
    {
        Uuid(p.StaffId);
        // The salary type must match one of SalaryTypes exactly, so the match is case-sensitive.
        // The Coefficient bounds 0 and 1000 are both allowed.
        if (!Array.Exists(SalaryTypes, t => t == p.SalaryType)
            || p.FixedCents < 0
            || p.PercentOfOrder < 0 || p.PercentOfOrder > 1
            || p.Coefficient < 0 || p.Coefficient > 1000
            || double.IsNaN(p.Coefficient) || p.Version < 0)
            throw new CoreApiException("invalid_staff_settings", 400);
        return new JsonObject
        {
            ["commandId"] = commandId,
            ["version"] = p.Version,
            ["data"] = new JsonObject
            {
                ["salaryType"] = p.SalaryType,
                ["fixedAmount"] = p.FixedCents,
                ["percentOfOrder"] = p.PercentOfOrder,
                ["percentOfServices"] = 0.0,
                ["personalCoefficient"] = p.Coefficient
            }
        };
    }

    // ---------------------------------------------------------- editor input

    /// <summary>
    /// Editor parsing for typed percent fields: accepts a comma or dot as the decimal
    /// separator, rejecting empty, non-numeric, negative or >100.
    /// Returns the fraction (0…1) rounded to 6 decimal places; <c>null</c> when invalid.
    /// </summary>
    public static double? ParsePercent(string text)
    {
        // Input is read with the invariant culture after a comma is turned into a dot. For
        // example, "12,5" gives 0.125.
        if (!decimal.TryParse((text ?? "").Trim().Replace(',', '.'),
                NumberStyles.Number, CultureInfo.InvariantCulture, out var value)
            || value < 0 || value > 100) return null;
        // Rounding applies after dividing by 100, so "33,3333333" gives 0.333333.
        return (double)Math.Round(value / 100m, 6);
    }

    /// <summary>Personal coefficient editor: accepts any non-negative value up to 1000,
    /// returned rounded to 4 decimal places.</summary>
    public static double? ParseCoefficient(string text)
    {
        // The same comma/dot handling as percent, but the value is not scaled. For example,
        // "1,23456" gives 1.2346.
        if (!decimal.TryParse((text ?? "").Trim().Replace(',', '.'),
                NumberStyles.Number, CultureInfo.InvariantCulture, out var value)
            || value < 0 || value > 1000) return null;
        return (double)Math.Round(value, 4);
    }

    /// <summary>CRM editor parsing for money fields: up to two decimals after a comma
    /// or dot; empty/non-numeric/negative/over 10 000 000 is invalid. Returns cents.</summary>
    public static long? ParseMoney(string text)
    {
        // Strip spaces, including non-breaking spaces used as thousands separators.
        var trimmed = (text ?? "").Replace(" ", "")
            .Replace('\u00A0', ' ').Replace(" ", "").Replace(',', '.');
        // Any value with a third nonzero decimal is rejected, not rounded. Exactly 10 000 000 is
        // still accepted.
        if (!decimal.TryParse(trimmed,
                NumberStyles.Number, CultureInfo.InvariantCulture, out var value)
            || value < 0 || decimal.Round(value, 2) != value || value > 10_000_000) return null;
        // Exact, because at most two decimals remain. For example, "1 234,5" gives 123450 cents.
        return (long)(value * 100m);
    }
}
