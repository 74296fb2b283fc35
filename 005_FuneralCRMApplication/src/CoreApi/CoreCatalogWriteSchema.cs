/*
 * Defines which catalog fields each catalog family accepts and turns incoming values into typed
 * CoreCatalogValue entries. Parse reads a CoreCheckoutRawValue string and Read reads a JSON
 * element. Both choose a value kind from the key, store money as whole cents and quantities as
 * thousandths, and finish with ValidateValue. Import checks that a bound record matches the
 * session's scope, generation and cache stamp. It then reads each allowed field by its wire name,
 * drops financial fields the organization may not see, and builds a validated CoreCatalogBasis.
 * Required checks the mandatory keys for a family before a write.
 */
using System.Text.RegularExpressions;
using System.Collections.Immutable;
using System.Globalization;
using System.Numerics;
using System.Text.Json;

namespace FuneralCRM.Application.CoreApi;

public static partial class CoreCatalogWriteSchema
{
    /// <summary>
    /// The fields a family may carry, used by Import to decide which record properties are read;
    /// any other family value throws invalid_catalog_family.
    /// </summary>
    public static IReadOnlyList<CoreCatalogKey> Allowed(CoreCatalogFamily family) => family switch
    {
        CoreCatalogFamily.Categories => Categories,
        CoreCatalogFamily.Products => Products,
        CoreCatalogFamily.Subcategories => [CoreCatalogKey.CategoryId, CoreCatalogKey.Name, CoreCatalogKey.CoverUri, CoreCatalogKey.SortOrder],
        CoreCatalogFamily.SizeGroups => [CoreCatalogKey.Name],
        CoreCatalogFamily.SizeOptions => [CoreCatalogKey.GroupId, CoreCatalogKey.Name, CoreCatalogKey.ExtraPrice],
        CoreCatalogFamily.ProductSubcategories => [CoreCatalogKey.ProductId, CoreCatalogKey.SubcategoryId],
        CoreCatalogFamily.ProductSizeGroupLinks => [CoreCatalogKey.ProductId, CoreCatalogKey.GroupId],
        CoreCatalogFamily.ProductAutoAdd => [CoreCatalogKey.ParentProductId, CoreCatalogKey.ChildProductId, CoreCatalogKey.Qty],
        _ => throw new CoreApiException("invalid_catalog_family"),
    };

    /// <summary>
    /// Builds the JSON property name by lower-casing only the first character of the enum name, so
    /// CategoryId becomes "categoryId" and UnitPrice becomes "unitPrice".
    /// </summary>
    public static string Wire(CoreCatalogKey key)
    {
        // Rejects undefined enum values, such as a number cast to CoreCatalogKey, which would
        // otherwise produce a digit string as a name.
        if (!Enum.IsDefined(key)) throw new CoreApiException("invalid_catalog_field");
        var name = key.ToString();
        return char.ToLowerInvariant(name[0]) + name[1..];
    }

    /// <summary>
    /// These five keys are skipped by Import unless CanSeeFinancial is true.
    /// </summary>
    public static bool Financial(CoreCatalogKey key) =>
        key is CoreCatalogKey.CostPrice or CoreCatalogKey.SalaryDriverAmount or CoreCatalogKey.SalaryBrigadeAmount or CoreCatalogKey.SalarySanitaryAmount or CoreCatalogKey.SalaryWorkerAmount;

    /// <summary>
    /// Financial visibility is an organization permission taken from the session context, not a
    /// per-user flag.
    /// </summary>
    public static bool CanSeeFinancial(CoreSnapshot s) => s.Context.Organization.Perms.Contains("canSeeFinancials");

    /// <summary>
    /// Any key not listed here, including ids, names and CoverUri, is treated as plain text.
    /// </summary>
    public static CoreCatalogValueKind Kind(CoreCatalogKey key)
    {
        if (key == CoreCatalogKey.Qty) return CoreCatalogValueKind.Quantity;
        if (key is CoreCatalogKey.UnitPrice or CoreCatalogKey.ExtraPrice or CoreCatalogKey.CostPrice or CoreCatalogKey.SalaryDriverAmount or CoreCatalogKey.SalaryBrigadeAmount or CoreCatalogKey.SalarySanitaryAmount or CoreCatalogKey.SalaryWorkerAmount) return CoreCatalogValueKind.Money;
        if (key is CoreCatalogKey.SortOrder or CoreCatalogKey.AutoTaskReminderMinutes) return CoreCatalogValueKind.Integer;
        if (key is CoreCatalogKey.Deleted or CoreCatalogKey.AutoTaskEnabled or CoreCatalogKey.ExcludeFromSalaryPercent) return CoreCatalogValueKind.Boolean;
        return CoreCatalogValueKind.Text;
    }

    public static bool HeadlessSupported(CoreCatalogFamily f) =>
        f is CoreCatalogFamily.Categories or CoreCatalogFamily.Products or CoreCatalogFamily.Subcategories or CoreCatalogFamily.SizeGroups or CoreCatalogFamily.SizeOptions or CoreCatalogFamily.ProductSubcategories or CoreCatalogFamily.ProductSizeGroupLinks or CoreCatalogFamily.ProductAutoAdd;
    /// <summary>
    /// The same set of families as Allowed, so every family with a field list also passes this
    /// check.
    /// </summary>
    public static void RequireHeadless(CoreCatalogFamily f)
    { if (!HeadlessSupported(f)) throw new CoreApiException("invalid_catalog_family"); }
    /// <summary>
    /// Narrower than RequireHeadless: only Categories and Products pass, and every relation family
    /// fails with catalog_family_not_enabled.
    /// </summary>
    public static void RequireEnabled(CoreCatalogFamily f)
    { if (f is not (CoreCatalogFamily.Categories or CoreCatalogFamily.Products)) throw new CoreApiException("catalog_family_not_enabled"); }
    public static bool IsRelation(CoreCatalogFamily f) =>
        f is CoreCatalogFamily.Subcategories or CoreCatalogFamily.SizeGroups or CoreCatalogFamily.SizeOptions or CoreCatalogFamily.ProductSubcategories or CoreCatalogFamily.ProductSizeGroupLinks or CoreCatalogFamily.ProductAutoAdd;

    /// <summary>
    /// For the enum values handled here, this is every family except Products.
    /// </summary>
    public static bool IsRecord(CoreCatalogFamily f) => f is CoreCatalogFamily.Categories || IsRelation(f);

    public static void Required(
        CoreCatalogFamily family,
        IReadOnlyDictionary<CoreCatalogKey, CoreCatalogValue> fields,
        bool creating = true)
    {
        CoreCatalogKey[] keys = family switch
        {
            CoreCatalogFamily.Categories or CoreCatalogFamily.SizeGroups => [CoreCatalogKey.Name],
            CoreCatalogFamily.Subcategories =>
                [CoreCatalogKey.Name, CoreCatalogKey.CategoryId],
            CoreCatalogFamily.SizeOptions => [CoreCatalogKey.Name, CoreCatalogKey.GroupId],
            CoreCatalogFamily.Products =>
                [CoreCatalogKey.Name, CoreCatalogKey.CategoryId, CoreCatalogKey.UnitPrice],
            CoreCatalogFamily.ProductSubcategories =>
                [CoreCatalogKey.ProductId, CoreCatalogKey.SubcategoryId],
            CoreCatalogFamily.ProductSizeGroupLinks =>
                [CoreCatalogKey.ProductId, CoreCatalogKey.GroupId],
            CoreCatalogFamily.ProductAutoAdd =>
                [CoreCatalogKey.ParentProductId, CoreCatalogKey.ChildProductId, CoreCatalogKey.Qty],
            _ => throw new CoreApiException("invalid_catalog_family"),
        };
        // Missing or null keys always fail; empty text fails when creating, or on update for any
        // family other than Products. On update all listed keys must still be present.
        foreach (var key in keys)
            if (!fields.TryGetValue(key, out var v) || v.IsNull || v is { Kind: CoreCatalogValueKind.Text, Text: "" }
                                                              && (creating || IsRecord(family)))
                throw new CoreApiException("missing_catalog_field");
        // Both ids are text kind and were checked non-null above, so the indexer cannot miss; only
        // a direct self-link is caught, not longer chains.
        if (family == CoreCatalogFamily.ProductAutoAdd
            && fields[CoreCatalogKey.ParentProductId].Text == fields[CoreCatalogKey.ChildProductId].Text)
            throw new CoreApiException("auto_add_cycle");
    }

    /// <summary>
    /// Returns a null value for explicit nulls; for any other presence state, or for a value with
    /// no text, it throws invalid_catalog_field with the wire name appended.
    /// </summary>
    public static CoreCatalogValue Parse(
        CoreCatalogFamily family, CoreCatalogKey key, CoreCheckoutRawValue raw, string tenant)
    {
        var kind = Kind(key);
        CoreCatalogValue v;
        if (raw.Presence == CoreCheckoutPresence.Null) v = new CoreCatalogValue(kind, true, null, null, null);
        else if (raw.Presence != CoreCheckoutPresence.Value || raw.Text is null)
            throw new CoreApiException("invalid_catalog_field:" + Wire(key));
        else if (kind == CoreCatalogValueKind.Quantity)
            v = new CoreCatalogValue(kind, false, null, ParseMilli(raw.Text), null);
        else if (kind == CoreCatalogValueKind.Text)
            v = new CoreCatalogValue(kind, false, raw.Text, null, null);
        else if (kind == CoreCatalogValueKind.Boolean)
        {
            // Matching is exact and case-sensitive, so "True" or "1" is rejected.
            if (raw.Text is not ("true" or "false"))
                throw new CoreApiException("invalid_catalog_field:" + Wire(key));
            v = new CoreCatalogValue(kind, false, null, null, raw.Text == "true");
        }
        else if (kind == CoreCatalogValueKind.Integer)
        {
            // Only a leading sign is allowed: surrounding spaces, thousands separators and
            // fractions all fail.
            if (!long.TryParse(raw.Text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var n))
                throw new CoreApiException("invalid_catalog_field:" + Wire(key));
            v = new CoreCatalogValue(kind, false, null, n, null);
        }
        else
        {
            // A comma is accepted as the decimal separator, so "12,50" is read as "12.50".
            var normalized = raw.Text.Replace(',', '.');
            if (!Regex.IsMatch(normalized, @"\A[+-]?(?:[0-9]+(?:\.[0-9]*)?|\.[0-9]+)\z",
                RegexOptions.CultureInvariant))
                throw new CoreApiException("invalid_catalog_field:" + Wire(key));
            var dot = normalized.IndexOf('.');
            // Digits after the second fraction digit may only be zeros: "1.2300" passes, while
            // "1.234" fails.
            if (dot >= 0 && normalized.Skip(dot + 3).Any(c => c != '0'))
                throw new CoreApiException("invalid_catalog_field:" + Wire(key));
            // Cuts the trailing zeros, so "1.2300" becomes "1.23" before parsing.
            if (dot >= 0 && normalized.Length > dot + 3)
                normalized = normalized[..(dot + 3)];
            if (!decimal.TryParse(normalized,
                    NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                    CultureInfo.InvariantCulture, out var money)
                || money is < 0 or > 1_000_000_000
                || money * 100 != decimal.Truncate(money * 100))
                throw new CoreApiException("invalid_catalog_field:" + Wire(key));
            // Stored in cents: "12,50" gives 1250.
            v = new CoreCatalogValue(kind, false, null, (long)(money * 100), null);
        }
        ValidateValue(family, key, v, tenant);
        return v;
    }

    /// <summary>
    /// Same pattern as money, but with three fraction digits, returning thousandths; "2,5" gives
    /// 2500, and "0.0005" fails because a non-zero digit follows the third place.
    /// </summary>
    private static long ParseMilli(string text)
    {
        var normalized = text.Replace(',', '.');
        if (!Regex.IsMatch(normalized, @"\A[+-]?(?:[0-9]+(?:\.[0-9]*)?|\.[0-9]+)\z",
            RegexOptions.CultureInvariant))
            throw new CoreApiException("invalid_quantity");
        var dot = normalized.IndexOf('.');
        if (dot >= 0 && normalized.Skip(dot + 4).Any(c => c != '0'))
            throw new CoreApiException("invalid_quantity");
        if (dot >= 0 && normalized.Length > dot + 4) normalized = normalized[..(dot + 4)];
        // Accepts values from 0.001 to 1,000,000, so zero and negatives fail.
        if (!decimal.TryParse(normalized, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out var value)
            || value < 0.001m || value > 1_000_000)
            throw new CoreApiException("invalid_quantity");
        return (long)(value * 1000);
    }

    /// <summary>
    /// Works on the raw JSON number text with exact integer arithmetic, so large exponents or long
    /// fractions never pass through a floating-point value. The regex has no sign, so negatives
    /// fail.
    /// </summary>
    private static long ReadMilli(JsonElement json)
    {
        var match = Regex.Match(json.GetRawText(),
            @"\A(?<whole>[0-9]+)(?:\.(?<fraction>[0-9]+))?(?:[eE](?<exponent>[+-]?[0-9]+))?\z",
            RegexOptions.CultureInvariant);
        if (!match.Success) throw new CoreApiException("invalid_quantity");
        var exponent = 0;
        if (match.Groups["exponent"].Success
            && !int.TryParse(match.Groups["exponent"].Value,
                NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out exponent))
            throw new CoreApiException("invalid_quantity");
        // Leading zeros do not change the value; all-zero input leaves an empty string and is
        // rejected as zero just below.
        var digits = (match.Groups["whole"].Value + match.Groups["fraction"].Value).TrimStart('0');
        // The value is digits divided by 10^scale: for 2.5 the digits are "25" and the scale is 1;
        // for 1e-3 the digits are "1" and the scale is 3.
        var scale = (long)match.Groups["fraction"].Length - exponent;
        // Early bounds: a scale above length+4 means the value is under 0.0001, and a scale below
        // length-7 means it is at least 10^7. This also keeps the Pow exponents small.
        if (digits.Length == 0 || scale > (long)digits.Length + 4
            || scale < (long)digits.Length - 7)
            throw new CoreApiException("invalid_quantity");
        var numerator = BigInteger.Parse(digits, CultureInfo.InvariantCulture);
        var denominator = BigInteger.One;
        if (scale >= 0) denominator = BigInteger.Pow(10, checked((int)scale));
        else numerator *= BigInteger.Pow(10, checked((int)-scale));
        if (numerator > (BigInteger)1_000_000 * denominator)
            throw new CoreApiException("invalid_quantity");
        var scaled = numerator * 1000;
        // Rounds half up: for 2.5, scaled is 25000 over 10, giving (50000+10)/20 = 2500.
        var rounded = (scaled * 2 + denominator) / (denominator * 2);
        // Rejects a result of zero thousandths and any value whose rounding error exceeds 1/100000
        // of a thousandth, so 0.0015 fails instead of becoming 2.
        if (rounded < 1 || BigInteger.Abs(scaled - rounded * denominator) * 100_000 > denominator)
            throw new CoreApiException("invalid_quantity");
        return (long)rounded;
    }

    /// <summary>
    /// Each kind accepts only its matching JSON token type. Integers must fit Int64 exactly, and
    /// any mismatch throws invalid_catalog_record rather than a field error.
    /// </summary>
    private static CoreCatalogValue Read(
        CoreCatalogFamily family, CoreCatalogKey key, JsonElement json, string tenant)
    {
        var kind = Kind(key);
        CoreCatalogValue v;
        if (json.ValueKind == JsonValueKind.Null) v = new CoreCatalogValue(kind, true, null, null, null);
        else if (kind == CoreCatalogValueKind.Text && json.ValueKind == JsonValueKind.String)
            v = new CoreCatalogValue(kind, false, json.GetString(), null, null);
        else if (kind == CoreCatalogValueKind.Boolean
                 && json.ValueKind is JsonValueKind.True or JsonValueKind.False)
            v = new CoreCatalogValue(kind, false, null, null, json.GetBoolean());
        else if (kind == CoreCatalogValueKind.Integer && json.ValueKind == JsonValueKind.Number
                 && json.TryGetInt64(out var whole))
            v = new CoreCatalogValue(kind, false, null, whole, null);
        else if (kind == CoreCatalogValueKind.Quantity && json.ValueKind == JsonValueKind.Number)
            v = new CoreCatalogValue(kind, false, null, ReadMilli(json), null);
        else if (kind == CoreCatalogValueKind.Money && json.ValueKind == JsonValueKind.Number
                 && json.TryGetDecimal(out var money))
        {
            if (money is < 0 or > 1_000_000_000)
                throw new CoreApiException("invalid_catalog_record");
            // Cents are rounded away from zero but accepted only within 0.00001 of a whole cent:
            // 19.99 gives 1999, while 12.345 fails.
            var exact = money * 100;
            var rounded = decimal.Round(exact, 0, MidpointRounding.AwayFromZero);
            if (money is < 0 or > 1_000_000_000 || Math.Abs(exact - rounded) >= 0.00001m)
                throw new CoreApiException("invalid_catalog_record");
            v = new CoreCatalogValue(kind, false, null, (long)rounded, null);
        }
        else throw new CoreApiException("invalid_catalog_record");
        ValidateValue(family, key, v, tenant);
        return v;
    }

    public static CoreCatalogBasis Import(CoreSnapshot session, CoreCatalogBoundRecord bound, CoreCatalogFamily family)
    {
        // The stored scope pairs the session user with the tenant, so a record bound under another
        // user or tenant fails even with the same id.
        CoreAmendmentBase.RequireSession(session);
        var expectedScope = new CoreDataScope(session.Credentials.User.Id, session.TenantId);
        // A generation or cache-stamp change since binding also counts as a scope mismatch, so
        // stale records cannot be imported.
        if (bound.Scope != expectedScope || bound.Generation != session.Generation
                                         || bound.AuthorityStamp != session.CacheStamp)
            throw new CoreApiException("scope_mismatch");

        var record = bound.Record;
        // Duplicate property names are rejected first, so the later TryGetProperty lookups cannot
        // pick one of two conflicting values.
        if (record.ValueKind != JsonValueKind.Object
            || record.EnumerateObject().Select(p => p.Name).Distinct(StringComparer.Ordinal).Count()
                != record.EnumerateObject().Count()
            || !record.TryGetProperty("id", out var idProp)
            || idProp.ValueKind != JsonValueKind.String
            || !record.TryGetProperty("version", out var versionProp)
            || !versionProp.TryGetInt64(out var version)
            || version < 1)
            throw new CoreApiException("invalid_catalog_record");

        var values = ImmutableDictionary.CreateBuilder<CoreCatalogKey, CoreCatalogValue>();
        // Properties outside the family's field list are ignored, and absent fields are simply
        // left out of the dictionary.
        foreach (var key in Allowed(family))
        {
            // Hidden financial fields are dropped even when present in the record, so the basis
            // never holds them for a user without the permission.
            if (Financial(key) && !CanSeeFinancial(session)) continue;
            if (record.TryGetProperty(Wire(key), out var p)) values[key] = Read(family, key, p, expectedScope.TenantId);
        }

        // Relation families must not carry an archived flag at all; Products may carry one, but it
        // is ignored and archived stays false.
        if (IsRelation(family) && record.TryGetProperty("archived", out _))
            throw new CoreApiException("invalid_catalog_record");
        var archived = false;
        if (family == CoreCatalogFamily.Categories
            && record.TryGetProperty("archived", out var archivedProp))
        {
            if (archivedProp.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                throw new CoreApiException("invalid_catalog_record");
            archived = archivedProp.GetBoolean();
        }
        var basis = new CoreCatalogBasis(expectedScope, family, idProp.GetString()!, version, archived,
            session.Generation, session.CacheStamp, values.ToImmutable());
        basis.Validate();
        return basis;
    }

    /// <summary>
    /// Field list for Categories returned by Allowed.
    /// </summary>
    private static readonly CoreCatalogKey[] Categories = [
        CoreCatalogKey.Name, CoreCatalogKey.CoverUri, CoreCatalogKey.SortOrder,
        CoreCatalogKey.ItemType,
    ];

    /// <summary>
    /// Field list for Products; the cost and salary amounts here are the financial keys that Import
    /// may drop.
    /// </summary>
    private static readonly CoreCatalogKey[] Products = [
        CoreCatalogKey.Name, CoreCatalogKey.CoverUri, CoreCatalogKey.CategoryId,
        CoreCatalogKey.UnitPrice, CoreCatalogKey.Deleted, CoreCatalogKey.CostPrice,
        CoreCatalogKey.Unit, CoreCatalogKey.Description, CoreCatalogKey.AutoTaskText,
        CoreCatalogKey.SalaryDriverAmount, CoreCatalogKey.SalaryBrigadeAmount,
        CoreCatalogKey.SalarySanitaryAmount, CoreCatalogKey.SalaryWorkerAmount,
        CoreCatalogKey.ExcludeFromSalaryPercent, CoreCatalogKey.AutoTaskEnabled,
        CoreCatalogKey.AutoTaskReminderMinutes,
    ];

}
