using System.Globalization;
using System.Linq;
using FuneralCRM.Domain.Orders;
using FuneralCRM.Domain.Time;

namespace FuneralCRM.Application.CoreApi;

/// <summary>Экран «Заказы»: вкладки по роли, фильтрация и сортировка списка, строки списка, подписи и цвета статусов, тексты пустого состояния.</summary>
public static class CoreOrdersList
{
    /// <summary>Цвета выбранного чипа вкладки (фон/текст).</summary>
    public const string SelectedChipBackground = "#E2EDFC";
    public const string SelectedChipForeground = "#1F5FB8";

    public const string SearchPlaceholder = "Поиск по фамилии заказчика или покойного";
    public const string RetryText = "Повторить";
    public const string ErrorText = "Не удалось загрузить заказы. Проверьте подключение и повторите.";

    /// <summary>
    /// Every role check goes through this: null becomes "", then the value is trimmed and
    /// upper-cased, so " manager" counts as MANAGER.
    /// </summary>
    private static string R(string? role) => (role ?? "").Trim().ToUpperInvariant();

    /// <summary>«Новые» — руководителям, агентам и сотрудникам; «Активные» и «Подтверждённые» — всем; «Все» — владельцу, а администратору — при открытом доступе.</summary>
    public static IReadOnlyList<OrdersFilter> Tabs(string serverRole, bool adminGateOpen = false)
    {
        var role = R(serverRole);
        var tabs = new List<OrdersFilter>();
        // Leads are OWNER, ADMIN and MANAGER, so every listed role gets the "New" tab.
        if (Leads.Contains(role) || role is "AGENT" or "EMPLOYEE")
        {
            tabs.Add(OrdersFilter.New);
        }
        tabs.Add(OrdersFilter.Active);
        tabs.Add(OrdersFilter.Confirmed);
        // ADMIN sees "All" only when the gate is open. OWNER always sees it.
        if (role is "OWNER" || (role is "ADMIN" && adminGateOpen))
        {
            tabs.Add(OrdersFilter.All);
        }
        return tabs;
    }

    /// <summary>Руководителям — «Подтверждённые», остальным — «Активные».</summary>
    public static OrdersFilter DefaultTab(string serverRole)
        => Leads.Contains(R(serverRole)) ? OrdersFilter.Confirmed : OrdersFilter.Active;

    /// <summary>Завершённые заказы скрыты от всех, кроме руководителей.</summary>
    public static bool HidesDone(string serverRole) => !Leads.Contains(R(serverRole));

    public static string TabTitle(OrdersFilter tab) => tab switch
    {
        OrdersFilter.New => "Новые",
        OrdersFilter.Active => "Активные",
        OrdersFilter.Confirmed => "Подтверждённые",
        _ => "Все",
    };

    private static bool Is(OrderReadItem o, string status) => string.Equals(o.Status?.Trim(), status, StringComparison.OrdinalIgnoreCase);

    /// <summary>Фильтр вкладки, скрытие завершённых и поиск (только во вкладке «Все»); новые сверху. «Активные» — подтверждённые заказы с прощанием (<c>farewellAt</c>) в текущий бизнес-день.</summary>
    public static IReadOnlyList<OrderReadItem> Apply(IEnumerable<OrderReadItem> orders, OrdersFilter tab, string serverRole, string query, DateTimeOffset now)
    {
        // Both dates are business dates, so an Active farewell is compared by business day rather
        // than by UTC day.
        var today = BusinessTime.BusinessDate(now);
        var hideDone = HidesDone(serverRole);
        // The search text applies only in the "All" tab. Other tabs ignore the query.
        var q = tab == OrdersFilter.All ? Normalize(query) : "";
        // A blank status counts as "New". For non-leads, finished orders are hidden in every tab,
        // including "All". Rows are sorted newest first, with Id breaking ties so the order stays
        // stable.
        return [.. orders
            .Where(o => !OrderDetailsProjection.IsDeleted(o.Status)) // удалённые заказы не показываются
            .Where(o => tab switch
            {
                OrdersFilter.New => Is(o, "NEW") || string.IsNullOrWhiteSpace(o.Status),
                OrdersFilter.Active => Is(o, "CONFIRMED") && o.FarewellAt is { } fw && BusinessTime.BusinessDate(fw) == today,
                OrdersFilter.Confirmed => Is(o, "CONFIRMED"),
                _ => true,
            })
            .Where(o => !hideDone || !Is(o, "DONE"))
            .Where(o => q.Length == 0
                || Normalize(o.ClientName).Contains(q, StringComparison.Ordinal)
                || Normalize(o.DeceasedName).Contains(q, StringComparison.Ordinal)
                || CoreOrderNumber.Matches(o.Number, q))
            .OrderByDescending(o => o.CreatedAt)
            .ThenBy(o => o.Id)];
    }

    /// <summary>Нижний регистр, ё→е, пробельные символы схлопнуты в один пробел.</summary>
    public static string Normalize(string? value) => string.Join(' ', (value ?? "").ToLowerInvariant().Replace('ё', 'е').Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>Заголовок строки — подпись заказа, как на карточке (<see cref="CoreOrderNumber.Human(DateTimeOffset?, string?)"/>).</summary>
    public static string Title(DateTimeOffset? createdAt, string? deceased, string? client) => CoreOrderNumber.Human(createdAt, deceased);

    /// <summary>
    /// The burial time is converted to business time and formatted with the invariant culture, for
    /// example "Погребение: 05.03.2025 14:30".
    /// </summary>
    public static string BurialLine(DateTimeOffset? burialAt) => "Погребение: " + (burialAt is { } b ? BusinessTime.ToBusiness(b).ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture) : "Не указано");

    public static bool CanSeePhone(string serverRole, IEnumerable<string> permissions) => CoreCheckoutSchema.CanSeeProtected(serverRole ?? "", permissions);

    /// <summary>Финансы видны при разрешении <c>canSeeFinancials</c>.</summary>
    public static bool CanSeeFinancials(IEnumerable<string> permissions) => permissions.Contains("canSeeFinancials");

    /// <summary>Телефон для набора: только при праве и если номер не замаскирован (нет «*»); иначе <c>null</c>.</summary>
    public static string? DialPhone(string? phone, bool canSeePhone) => canSeePhone && !string.IsNullOrWhiteSpace(phone) && !phone.Contains('*') ? phone.Trim() : null;

    /// <summary>Маскирует телефон звёздочками.</summary>
    /// <returns><c>null</c>, если телефона нет.</returns>
    public static string? MaskPhone(string? phone)
    {
        if (string.IsNullOrWhiteSpace(phone))
        {
            return null;
        }
        // Trimming below removes only whitespace, so this digit count matches the digits seen in
        // the loop.
        var digits = phone.Count(char.IsDigit);
        // Первые пять цифр (но не больше, чем всего без двух) и две последние остаются, остальные заменяются звёздочками.
        var keepHead = Math.Min(5, Math.Max(0, digits - 2));
        var seen = 0;
        // For "+375291234567" (12 digits), digits 6 to 10 are starred, giving "+37529*****67".
        // With 4 or fewer digits, nothing is masked.
        return string.Concat(phone.Trim().Select(c => !char.IsDigit(c) ? c : ++seen > keepHead && seen <= digits - 2 ? '*' : c));
    }

    /// <summary>
    /// A phone that already contains "*" is never shown, even to users who have the right to see
    /// phones.
    /// </summary>
    public static string? PhoneLine(string? phone, bool canSeePhone) => canSeePhone && !string.IsNullOrWhiteSpace(phone) && !phone.Contains('*') ? phone.Trim() : null;

    /// <returns>RU-подпись статуса заказа; неизвестный статус — как есть, пустой — «—».</returns>
    public static string StatusTitle(string? status) => (status ?? "").Trim().ToUpperInvariant() switch
    {
        "NEW" => "Новый",
        "CONFIRMED" => "Подтверждён",
        "DONE" => "Завершён",
        "CANCELLED" or "CANCELED" => "Отменён",
        _ when !string.IsNullOrWhiteSpace(status) => status,
        _ => "—",
    };

    /// <returns>Цвета пилюли статуса (фон/текст).</returns>
    public static (string Background, string Foreground) StatusColors(string? status) => (status ?? "").Trim().ToUpperInvariant() switch
    {
        "CONFIRMED" => ("#E3F5E6", "#1E7B2C"),
        "NEW" => ("#FFF1D6", "#8A5A00"),
        "CANCELLED" or "CANCELED" => ("#FDE4E3", "#B3261E"),
        _ => ("#EEF2F7", "#475569"),
    };

    /// <returns>Заголовок и подпись пустого списка для вкладки или поиска.</returns>
    public static (string Title, string Subtitle) EmptyText(OrdersFilter tab, bool searching)
        => searching
            ? ("Ничего не найдено", "Проверьте фамилию заказчика или покойного")
            : tab switch
            {
                OrdersFilter.New => ("Новых заказов нет", "Неподтверждённые заказы появятся здесь"),
                OrdersFilter.Active => ("Активных заказов на сегодня нет", "«Активные» — подтверждённые заказы, у которых прощание сегодня. Все подтверждённые — во вкладке «Подтверждённые»."),
                OrdersFilter.Confirmed => ("Подтверждённых заказов нет", "Подтверждённые заказы появятся здесь"),
                _ => ("Нет заказов", "Все заказы организации появятся здесь"),
            };

    /// <summary>
    /// Ordinal comparison works because roles are upper-cased by R before the lookup.
    /// </summary>
    private static readonly HashSet<string> Leads = new(StringComparer.Ordinal) { "OWNER", "ADMIN", "MANAGER" };
}
