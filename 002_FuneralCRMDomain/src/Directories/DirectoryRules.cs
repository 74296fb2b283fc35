using FuneralCRM.Domain.Security;
using FuneralCRM.Domain.Time;

namespace FuneralCRM.Domain.Directories;

/// <summary>Чистые правила справочников: вход, связи по умершему и единый режим телефона.</summary>
public static class DirectoryRules
{
    /// <summary>
    /// Non-short-circuit '&amp;' evaluates both operands; true only for Admin with the gate open.
    /// </summary>
    public static bool CanOpen(UserRole role, bool gateOpen) => role == UserRole.Admin & gateOpen;

    /// <summary>Одинаковый текст и маска телефона для онлайн-каталога и офлайн-текста.</summary>
    public static string PhoneTitle(string? phone, UserRole role, PermissionGrants grants) =>
        !AccessPolicy.CanSeePhone(role, grants) ? "Скрыт"
        : string.IsNullOrWhiteSpace(phone) ? "—"
        : phone.Trim();

    /// <summary>Тот же режим; карточка оффлайн-снимка без номера не подменяет маску строкой «нет телефона».</summary>
    public static string PhoneTitle(ClientRecord client, UserRole role, PermissionGrants grants, IEnumerable<string>? perms)
    {
        ArgumentNullException.ThrowIfNull(client);
        var masked = string.IsNullOrWhiteSpace(client.PhoneMasked) ? null : client.PhoneMasked.Trim();
        // Without phone rights, a stored mask is still shown; only a missing mask becomes "Скрыт".
        if (!AccessPolicy.CanSeePhone(role, grants, perms)) return masked ?? "Скрыт";
        if (!string.IsNullOrWhiteSpace(client.Phone)) return client.Phone.Trim();
        // With rights but no number, the mask is preferred over "—".
        return masked ?? "—";
    }

    public static string DateTitle(DateTimeOffset? value) =>
        value is { } date ? BusinessTime.ToBusiness(date).ToString("dd.MM.yyyy") : "—";

    /// <summary>Заказы только выбранного умершего. Если есть заказы, связанные по клиенту, совпадение имени не учитывается.</summary>
    public static IReadOnlyList<T> OrdersOf<T>(
        DeceasedRecord deceased,
        IEnumerable<T> orders,
        Func<T, long?> clientIdOf,
        Func<T, string> deceasedNameOf)
    {
        ArgumentNullException.ThrowIfNull(deceased);
        // A ClientId of null or zero and below is treated as no link.
        var linked = deceased.ClientId is > 0
            ? orders.Where(order => clientIdOf(order) == deceased.ClientId).ToArray()
            : [];
        // Client-linked orders win outright; name matching is only a fallback.
        if (linked.Length > 0) return linked;
        var name = DirectorySearch.Normalize(deceased.FullName);
        // A name that normalizes to empty would match every order with a blank name, so it returns
        // nothing.
        return name.Length == 0 ? [] : [.. orders.Where(order => DirectorySearch.Normalize(deceasedNameOf(order)) == name)];
    }
}
