/*
 * Holds size groups and their size options. It checks who may edit them, validates blank names and
 * builds option ids. It also orders a group's options and words their extra price. The validators
 * return null when the input is valid and a Russian message when it is not.
 */
using FuneralCRM.Domain.Security;

namespace FuneralCRM.Domain.Catalog;

public sealed record SizeOption(long GroupId, string SizeName, long? ExtraPriceCents = null);

public sealed record SizeGroupsSnapshot(
    IReadOnlyList<SizeGroup> Groups,
    IReadOnlyList<SizeOption> Options,
    DateTimeOffset SynchronizedAtUtc);

public static class SizeGroupRules
{
    public static bool CanEdit(UserRole role) => AccessPolicy.Allows(role, Permission.EditSizeGroups);

    public static string? ValidateGroup(string name) =>
        string.IsNullOrWhiteSpace(name) ? "Укажите название группы." : null;

    public static string? ValidateOption(string sizeName) =>
        string.IsNullOrWhiteSpace(sizeName) ? "Укажите размер." : null;

    /// <summary>
    /// Trimming makes padded names give the same id: group 7 with " 42 " gives "7_42".
    /// </summary>
    public static string OptionId(long groupId, string sizeName) =>
        groupId.ToString(System.Globalization.CultureInfo.InvariantCulture) + "_" + sizeName.Trim();

    /// <summary>
    /// Names that parse as integers sort first by value, and all other names follow alphabetically:
    /// "10", "9", "XL" sort as 9, 10, XL.
    /// </summary>
    public static IReadOnlyList<SizeOption> OptionsOf(IEnumerable<SizeOption> options, long groupId)
    {
        var values = new List<SizeOption>();
        values.AddRange(options
            .Where(option => option.GroupId == groupId)
            .OrderBy(option => Numeric(option.SizeName) ?? long.MaxValue)
            .ThenBy(option => option.SizeName, StringComparer.CurrentCultureIgnoreCase));
        return values.AsReadOnly();
    }

    /// <summary>
    /// Null and zero both count as no markup; otherwise the cents become rubles, so 15050 reads
    /// "+150,5 руб.".
    /// </summary>
    public static string ExtraTitle(long? extraPriceCents) =>
        extraPriceCents is null or 0
            ? "без наценки"
            : "+" + (extraPriceCents.Value / 100m)
                .ToString("0.##", System.Globalization.CultureInfo.GetCultureInfo("ru-RU")) + " руб.";

    /// <summary>
    /// Returns null for any name that isn't a whole number, which sorts it after the numeric sizes.
    /// </summary>
    private static long? Numeric(string value) =>
        long.TryParse(value.Trim(), System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : null;
}
