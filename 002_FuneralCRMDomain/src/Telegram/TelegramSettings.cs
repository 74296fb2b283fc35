/*
 * Picks a Telegram chat for each audience, decides whether sending is possible, and renders
 * orders, contacts and stock items as plain-text messages. ChatOf walks a chain of fallback chats
 * for each audience, and CanSend depends only on the mailing flag and the bot token. The message
 * builders write line by line into a StringBuilder through small Append helpers that skip blank
 * values, so missing fields leave no empty lines. Dates are shown in Minsk time via BusinessTime,
 * sums go through the shared Money formatter, and each result is trimmed of its final line break.
 */
using FuneralCRM.Domain.Orders;
using FuneralCRM.Domain.Security;
using FuneralCRM.Domain.Time;

namespace FuneralCRM.Domain.Telegram;

/// <summary>
/// Настройки рассылки: запасной чат и чаты по аудиториям, глобальный признак отправки и сам
/// токен бота. Признак «телефоны бригады» определяет, допускается ли раскрывать бригаде
/// телефоны клиентов.
/// </summary>
public sealed record TelegramSettings(
    string? ChatDefault = null,
    string? ChatAdmins = null,
    string? ChatManagers = null,
    string? ChatCrew = null,
    string? ChatWarehouse = null,
    bool MailingEnabled = true,
    string? BotToken = null,
    bool CrewPhonesEnabled = false);

/// <summary>
/// Правила доставки Telegram-сообщений: выбор чата по аудитории и тексты извещений.
/// </summary>
public static class TelegramRules
{
    /// <summary>Запасной чат администраторов.</summary>
    public const string FallbackAdmins = "";

    /// <summary>Запасной чат бригады.</summary>
    public const string FallbackCrew = "";

    /// <summary>Редактировать настройки может только администратор.</summary>
    public static bool CanEdit(UserRole role) => role == UserRole.Admin;

    /// <summary>Выбирает чат аудитории; пустая строка — чат не задан.</summary>
    public static string ChatOf(string audience, TelegramSettings settings)
    {
        // Only settings is checked here. A null audience passes through the null-conditional and
        // lands in the default branch, which resolves the admins chat.
        ArgumentNullException.ThrowIfNull(settings);

        // The audience is trimmed and upper-cased, so " crew " matches Crew. Crew has no fallback,
        // so it gets "" without ChatCrew even if ChatDefault is set. Managers fall back to admins
        // and then to default. Warehouse falls back to default. Any other value goes to admins and
        // then default. Example: with ChatManagers blank and ChatAdmins " x ", the result is "x".
        return audience?.Trim().ToUpperInvariant() switch
        {
            TelegramAudience.Crew => First(settings.ChatCrew) ?? "",
            TelegramAudience.Managers => First(settings.ChatManagers) ?? First(settings.ChatAdmins) ?? First(settings.ChatDefault) ?? "",
            TelegramAudience.Warehouse => First(settings.ChatWarehouse) ?? First(settings.ChatDefault) ?? "",
            _ => First(settings.ChatAdmins) ?? First(settings.ChatDefault) ?? ""
        };
    }

    /// <summary>Можно ли реально отправить сообщение: рассылка включена и токен задан.</summary>
    public static bool CanSend(TelegramSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // A whitespace-only token counts as missing. Chats are not looked at here, so an empty
        // ChatOf result has to be handled separately.
        return settings.MailingEnabled && !string.IsNullOrWhiteSpace(settings.BotToken);
    }

    /// <summary>Короткое извещение о создании заказа.</summary>
    public static string OrderCreated(OrderRecord order, IReadOnlyList<OrderContactRecord> contacts)
    {
        // Only order is checked. AppendContacts reads contacts.Count, so contacts must not be
        // null.
        ArgumentNullException.ThrowIfNull(order);

        System.Text.StringBuilder text = new();
        text.AppendLine($"📝 Создан новый заказ {Number(order)}");

        // TypeTitle gives null for a null or unknown type, and then the type line is left out
        // instead of showing the raw code.
        string? type = TypeTitle(order.OrderType);
        if (type is not null)
            text.AppendLine($"Тип заказа: {type}");

        AppendIfSet(text, "Покойный", order.DeceasedName);
        AppendDate(text, "Дата рождения", order.DeceasedBirth);
        AppendDate(text, "Дата смерти", order.DeceasedDeath);
        AppendDateTime(text, "Прощание", order.FarewellAt);
        // Cemetery and grave type are left out only for a case-insensitive CREMATION type. Any
        // other type, null included, shows them when they are set.
        if (!IsCremation(order))
        {
            AppendIfSet(text, "Кладбище", order.Cemetery);
            AppendIfSet(text, "Тип места", OrderDetailsProjection.GraveTypeTitle(order.GraveType));
        }

        // The sum line is written even when the total is zero.
        text.AppendLine($"Сумма: {Money(order.TotalPrice)}");

        AppendIfSet(text, "Статус", order.Status);
        AppendIfSet(text, "Телефон заказчика", order.ClientPhone);
        // No includePhones is passed, so its default of true applies and contact phones appear
        // alongside the client phone.
        AppendContacts(text, contacts);

        // TrimEnd drops the newline left by the last AppendLine.
        return text.ToString().TrimEnd();
    }

    /// <summary>Короткое извещение о завершении заказа.</summary>
    public static string OrderCompleted(OrderRecord order)
    {
        ArgumentNullException.ThrowIfNull(order);
        System.Text.StringBuilder text = new();
        text.AppendLine($"✅ Заказ {Number(order)} завершён");
        AppendIfSet(text, "Покойный", order.DeceasedName);
        text.AppendLine($"Итоговая сумма: {Money(order.TotalPrice)}");
        return text.ToString().TrimEnd();
    }

    /// <summary>
    /// План работ бригаде. Телефоны заказчика и контактов входят только при разрешении.
    /// </summary>
    public static string CrewPlan(
        OrderRecord order,
        IReadOnlyList<OrderContactRecord> contacts,
        bool includePhones)
    {
        ArgumentNullException.ThrowIfNull(order);

        System.Text.StringBuilder text = new();
        text.AppendLine($"🛠 План работ по заказу {Number(order)}");

        string? type = TypeTitle(order.OrderType);
        if (type is not null)
            text.AppendLine($"Тип заказа: {type}");

        AppendIfSet(text, "Покойный", order.DeceasedName);
        AppendDateTime(text, "Прощание", order.FarewellAt);
        // The same includePhones flag also controls contact phones, because it is passed on to
        // AppendContacts further down.
        if (includePhones)
            AppendIfSet(text, "Телефон заказчика", order.ClientPhone);

        AppendIfSet(text, "Адрес прощания", order.FarewellAddress);
        AppendIfSet(text, "Адрес выноса", order.PickupAddress);

        // Comparing with true treats a null HallNeeded as not needed. The hall line appears only
        // if it has a name or a start time, for example "Траурный зал: Малый, начало dd.MM.yyyy
        // HH:mm".
        if (order.HallNeeded == true)
        {
            System.Collections.Generic.List<string> hall = new();
            if (!string.IsNullOrWhiteSpace(order.HallName))
                hall.Add(order.HallName.Trim());
            if (order.HallTime is DateTimeOffset start)
                hall.Add("начало " + DateTime(start));
            if (hall.Count > 0)
                text.AppendLine($"Траурный зал: {string.Join(", ", hall)}");
        }

        // Grave parts share one line, joined by two spaces. For example, only a row of 5 and a
        // place of 12 give "Ряд: 5  Участок: 12".
        if (!IsCremation(order))
        {
            AppendIfSet(text, "Кладбище", order.Cemetery);
            System.Collections.Generic.List<string> grave = new();
            if (!string.IsNullOrWhiteSpace(order.GravePlot))
                grave.Add("Сектор: " + order.GravePlot.Trim());
            if (!string.IsNullOrWhiteSpace(order.GraveRow))
                grave.Add("Ряд: " + order.GraveRow.Trim());
            if (!string.IsNullOrWhiteSpace(order.GravePlace))
                grave.Add("Участок: " + order.GravePlace.Trim());
            if (grave.Count > 0)
                text.AppendLine(string.Join("  ", grave));
        }

        AppendIfSet(text, "Морг", order.Morgue);
        AppendIfSet(text, "Священник", order.PriestName);
        AppendContacts(text, contacts, includePhones);

        return text.ToString().TrimEnd();
    }

    /// <summary>Перечень товаров, которые бригада забирает со склада.</summary>
    public static string CrewPickList(IReadOnlyList<OrderItemRecord> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        System.Text.StringBuilder text = new();
        text.AppendLine("📦 Забрать со склада:");
        foreach (OrderItemRecord item in items)
        {
            // Whole quantities are printed without decimals through the cast to long. Fractional
            // ones show up to two decimals in invariant culture: 3 gives "3", 2.5 gives "2.5",
            // 1.239 gives "1.24".
            string amount = item.Quantity % 1 == 0
                ? ((long)item.Quantity).ToString(System.Globalization.CultureInfo.InvariantCulture)
                : item.Quantity.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            // A null unit becomes "шт". TrimEnd removes the trailing space left by an empty unit.
            text.AppendLine($"• {item.Name} — {amount} {item.Unit ?? "шт"}".TrimEnd());
        }

        return text.ToString().TrimEnd();
    }

    /// <summary>Дополнительные контакты: имя и родственная связь разрешены всегда, телефон — по праву.</summary>
    private static void AppendContacts(System.Text.StringBuilder text, IReadOnlyList<OrderContactRecord> contacts, bool includePhones = true)
    {
        // An empty list writes nothing, not even the heading.
        if (contacts.Count == 0)
            return;

        text.AppendLine("Дополнительные контакты:");

        foreach (OrderContactRecord contact in contacts)
        {
            System.Collections.Generic.List<string> parts = new();
            if (!string.IsNullOrWhiteSpace(contact.Name))
                parts.Add(contact.Name.Trim());
            if (!string.IsNullOrWhiteSpace(contact.Relation))
                parts.Add(contact.Relation.Trim());
            if (includePhones && !string.IsNullOrWhiteSpace(contact.Phone))
                parts.Add(contact.Phone.Trim());

            // Запись, в которой без телефона ничего не осталось, в сообщение не попадает.
            if (parts.Count > 0)
                text.AppendLine($"• {string.Join(" — ", parts)}");
        }
    }

    /// <summary>
    /// The comparison ignores case, so "cremation" also hides the grave fields.
    /// </summary>
    private static bool IsCremation(OrderRecord order) =>
        string.Equals(order.OrderType, "CREMATION", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Types are upper-cased before matching. A null type yields null through the null-conditional.
    /// </summary>
    private static string? TypeTitle(string? orderType) => orderType?.ToUpperInvariant() switch
    {
        "CREMATION" => "Кремация",
        "FUNERAL" => "Похороны",
        _ => null
    };

    /// <summary>Номер заказа той же функцией, что и в списках, чтобы номер в чате
    /// совпадал с номером на вкладке «Заказы».</summary>
    private static string Number(OrderRecord order) =>
        OrderDisplayLabel.Format(order.CreatedAt, order.DeceasedName);

    /// <summary>
    /// Null, empty and whitespace values are skipped. Other values are trimmed before output.
    /// </summary>
    private static void AppendIfSet(System.Text.StringBuilder text, string title, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
            text.AppendLine($"{title}: {value.Trim()}");
    }

    /// <summary>
    /// The date is converted to Minsk time before formatting, so the calendar day is the Minsk one.
    /// For example, 22:30 UTC is 01:30 of the next day at +3.
    /// </summary>
    private static void AppendDate(System.Text.StringBuilder text, string title, DateTimeOffset? value)
    {
        if (value is DateTimeOffset date)
            text.AppendLine($"{title}: {BusinessTime.ToBusiness(date):dd.MM.yyyy}");
    }

    private static void AppendDateTime(System.Text.StringBuilder text, string title, DateTimeOffset? value)
    {
        if (value is DateTimeOffset date)
            text.AppendLine($"{title}: {DateTime(date)}");
    }

    /// <summary>
    /// HH gives a 24-hour clock. The ru-RU culture supplies the time separator.
    /// </summary>
    private static string DateTime(DateTimeOffset value) =>
        BusinessTime.ToBusiness(value).ToString("dd.MM.yyyy HH:mm", Russian);

    /// <summary>
    /// Amounts are whole kopecks held in a long.
    /// </summary>
    private static string Money(long kopecks) => FuneralCRM.Domain.Money.Format(kopecks);

    /// <summary>
    /// Returns the trimmed value, or null for blank input, so the ?? chains in ChatOf skip
    /// whitespace-only chats.
    /// </summary>
    private static string? First(string? value) =>
        !string.IsNullOrWhiteSpace(value) ? value.Trim() : null;

    /// <summary>
    /// The culture is looked up once and reused by every call to DateTime.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Russian =
        System.Globalization.CultureInfo.GetCultureInfo("ru-RU");
}
